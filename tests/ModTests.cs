/*
 * Runs the mod inside the stub game: each test starts it server-side against its own temp config
 * folder and disposes it at the end. Tests spawn entities, each with a repulsion behavior, and Run
 * then initializes all behaviors and ticks them in spawn order. The motion the tests assert comes
 * from those ticks; AfterPhysicsTick runs only where a test calls it. Expected pushes are an
 * overlap times 5 times the physics tick.
 */
using PlayerCollisionModelSize;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Xunit;

// Harmony patches and the multiplier are process-wide, so every test that loads the mod is in this class.
public class ModTests : IDisposable
{
    const double Tick = EntityBehaviorRepulseAgents.PhysicsTickSeconds;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets an empty folder and a freshly
    /// written default config.
    /// </summary>
    readonly string configFolder = Directory.CreateTempSubdirectory().FullName;
    readonly ModSystem mod = new PlayerCollisionModelSizeModSystem();
    readonly List<Entity> loaded = new();
    readonly List<EntityBehavior> behaviors = new();

    public ModTests()
    {
        mod.Start(new ServerCoreAPI(configFolder));
        mod.StartServerSide(new ServerCoreAPI(configFolder));
    }

    public void Dispose() => mod.Dispose();

    Entity Spawn(Entity e, double x, double y, double z)
    {
        (e.Pos.X, e.Pos.Y, e.Pos.Z) = (x, y, z);
        behaviors.Add(new EntityBehaviorRepulseAgents(e));
        return e;
    }

    /// <summary>
    /// The UID comes from the list size, so the first spawned player is uid0 and the second uid1.
    /// </summary>
    Entity Player(double x, double y, double z) => Spawn(new EntityPlayer(loaded, "uid" + loaded.Count), x, y, z);

    // Default players 0.4 apart on X and 0.1 on Z, ticked: the X overlap, 0.6 - 0.4, is least.
    (Entity, Entity) Pair(int ticks)
    {
        var pair = (Player(0, 0, 0), Player(0.4, 0, 0.1));
        Run(ticks);
        return pair;
    }

    void Run(int ticks)
    {
        behaviors.ForEach(b => b.Initialize());
        for (int i = 0; i < ticks; i++) behaviors.ForEach(b => b.OnGameTick(0.05f));
    }

    static (double, double, double) Motion(Entity e) => (e.Pos.Motion.X, e.Pos.Motion.Y, e.Pos.Motion.Z);

    [Fact]
    public void LoadedModPushesPlayersAndDisposeGivesTheGameBack()
    {
        var first = Pair(2).Item1;
        var pushed = first.Pos.Motion.X;
        Assert.True(pushed < 0);
        mod.Dispose();
        // After Dispose, Initialize sets the stub's half width of the 0.6 box. A player's stub
        // behavior skips other players, so its pushVector stays zero and AfterPhysicsTick leaves
        // the motion unchanged.
        Run(2);
        behaviors[0].AfterPhysicsTick();
        // Rounding is needed because 0.3f widened to double is not exactly 0.3.
        Assert.Equal((0.3, pushed), (Math.Round(first.touchDistance, 6), first.Pos.Motion.X));
    }

    [Fact]
    public void ServerConfigIsWrittenWhenMissingAndScalesThePush()
    {
        var file = Path.Combine(configFolder, "playercollisionmodelsize.json");
        Assert.Equal("{\"ModelSizeMultiplier\":1}", File.ReadAllText(file));
        File.WriteAllText(file, "{\"ModelSizeMultiplier\": 2}");
        // Starting server-side again reads the edited file. The expected X overlap, 1.2 - 0.4 =
        // 0.8, is still below Z's 1.2 - 0.1.
        mod.StartServerSide(new ServerCoreAPI(configFolder));
        Assert.Equal(-(1.2 - 0.4) * 5 * Tick, Pair(2).Item1.Pos.Motion.X, 6);
    }

    [Fact]
    public void PlayersKeepTheFixedTouchDistanceAndCreaturesTheirOwn()
    {
        var (player, creature) = (Player(0, 0, 0), Spawn(new Entity(loaded), 5, 0, 5));
        Run(0);
        player.CollisionBox = new Cuboidf(-1, 0, -1, 1, 2, 1);
        ((EntityBehaviorRepulseAgents)behaviors[0]).UpdateColSelBoxes();
        // The stub's half-width rule would give 1 for the 2-wide box, but the player is expected
        // to stay at 0.5 while the creature keeps 0.3.
        Assert.Equal((0.5, 0.25, 0.3), (player.touchDistance, player.touchDistanceSq, Math.Round(creature.touchDistance, 6)));
    }

    [Fact]
    public void OverlappingPlayersMoveApartOnTheAxisOfLeastOverlap()
    {
        var (first, second) = Pair(2);
        Assert.Equal(-0.2 * 5 * Tick, first.Pos.Motion.X, 6);
        Assert.Equal((-first.Pos.Motion.X, 0.0, 0.0), Motion(second));
    }

    [Fact]
    public void EachTickAppliesThePushOfTheTickBefore()
    {
        var first = Pair(1).Item1;
        // One tick only gathers the push, and the next tick applies it.
        Assert.Equal(0, first.Pos.Motion.X);
        behaviors[0].OnGameTick(0.05f);
        Assert.Equal(-0.2 * 5 * Tick, first.Pos.Motion.X, 6);
    }

    // Unit cubes 0.5 apart on every axis tie all three overlaps; X closer leaves Z and Y tied.
    [Theory]
    [InlineData(0.5, -0.5, 0)]
    [InlineData(0.25, 0, -0.5)]
    public void TiesPreferXThenZOverY(double x, double pushX, double pushZ)
    {
        var (first, second) = (Player(0, 0, 0), Player(x, 0.5, 0.5));
        first.CollisionBox = second.CollisionBox = new Cuboidf(-0.5f, 0, -0.5f, 0.5f, 1, 0.5f);
        // With x 0.5, the overlaps are 0.5 on X, on Y (feet at 0 and 0.5, height 1) and on Z. With
        // x 0.25, X rises to 0.75.
        Run(2);
        Assert.Equal((pushX * 5 * Tick, 0.0, pushZ * 5 * Tick), Motion(first));
    }

    [Theory]
    [InlineData("emote partner", 0)]
    [InlineData("not interactable", 0)]
    [InlineData("", 2)]
    [InlineData("", double.NaN)]
    public void PairsThatGiveNoPush(string pair, double y)
    {
        var (first, second) = (Player(0, 0, 0), Player(0.4, y, 0.1));
        // The second player is uid1, so only "emote partner" names it. A y of 2 lifts it above the
        // first player's 1.8 height.
        first.WatchedAttributes["emotes"] = new TreeAttribute { ["pairPartner"] = pair == "emote partner" ? "uid1" : "" };
        second.IsInteractable = pair != "not interactable";
        Run(2);
        Assert.Equal((0.0, 0.0, 0.0), Motion(first));
    }

    [Fact]
    public void PlayerBesideCreatureGoesByTheGameRule()
    {
        var player = Player(0, 0, 0);
        Spawn(new Entity(loaded), 0.4, 0, 0.3);
        Run(2);
        // 0.5 apart within reach 0.5 + 0.3: 0.3 overlap along (-0.8, -0.6).
        Assert.Equal(-0.8 * 0.3 * Tick, player.Pos.Motion.X, 6);
        Assert.Equal(-0.6 * 0.3 * Tick, player.Pos.Motion.Z, 6);
    }
}
