// Does the game's part: loads the mod, spawns an entity for each kind:x,y,z, ticks them twice and prints them.
using PlayerCollisionModelSize;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

// The mod is started as the game would start it, before any entity or behavior exists.
ModSystem mod = new PlayerCollisionModelSizeModSystem();
var api = new ServerCoreAPI(args[0]);
mod.Start(api);
mod.StartServerSide(api);

var loadedEntities = new List<Entity>();
var behaviors = new List<EntityBehavior>();
foreach (var arg in args.Skip(1))
{
    // Each argument after the folder is kind:x,y,z, for example player:0.4,0,0.1. A missing colon
    // or fewer than three numbers throws IndexOutOfRangeException.
    var kindAndPos = arg.Split(':');
    var xyz = kindAndPos[1].Split(',').Select(double.Parse).ToArray();
    Entity entity = kindAndPos[0] == "player"
        ? new EntityPlayer(loadedEntities, "player" + loadedEntities.Count)
        : new Entity(loadedEntities);
    (entity.Pos.X, entity.Pos.Y, entity.Pos.Z) = (xyz[0], xyz[1], xyz[2]);
    behaviors.Add(new EntityBehaviorRepulseAgents(entity));
}

behaviors.ForEach(b => b.Initialize());
// There are two ticks because the push gathered in one tick is applied in the next, as the tests
// check. A single tick prints zero motion.
for (int tick = 0; tick < 2; tick++) behaviors.ForEach(b => b.OnGameTick(0.05f));

foreach (var e in behaviors.Select(b => b.entity))
    Console.WriteLine($"{(e is EntityPlayer ? "player" : "creature")} pos {e.Pos.X},{e.Pos.Y},{e.Pos.Z} " +
        $"touchDistance {e.touchDistance} motion {e.Pos.Motion.X},{e.Pos.Motion.Y},{e.Pos.Motion.Z}");
mod.Dispose();
