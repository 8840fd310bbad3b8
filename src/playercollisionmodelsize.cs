/*
 * Harmony patches change how the agent-repulsion behavior handles players. Server start loads a
 * size multiplier from config. For players, the patches clear the behavior's ignorePlayers flag,
 * pin the touch distance to 0.5 after initialization and after every box update, and call
 * AfterPhysicsTick before each tick. For player-player pairs, the vanilla push is replaced with
 * one computed from the overlap of the two scaled collision boxes. Every other pair takes the
 * vanilla path.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.MathTools;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace PlayerCollisionModelSize;
public class PlayerCollisionConfig
{
    public double ModelSizeMultiplier { get; set; } = 1.0;
}

public class PlayerCollisionModelSizeModSystem : ModSystem
{
    /// <summary>
    /// Static so the patches can read it. It stays 1.0 on any side where StartServerSide does not
    /// run.
    /// </summary>
    internal static double ModelSizeMultiplier = 1.0;
    private Harmony? _harmony;

    public override void Start(ICoreAPI api)
    {
        _harmony = new Harmony("playercollisionmodelsize");
        _harmony.PatchAll(typeof(PlayerCollisionModelSizeModSystem).Assembly);
    }

    public override void StartServerSide(Vintagestory.API.Server.ICoreServerAPI api)
    {
        var cfg = api.LoadModConfig<PlayerCollisionConfig>("playercollisionmodelsize.json")
                  ?? new PlayerCollisionConfig();
        // Writes the config back, so a missing file is created with the defaults.
        api.StoreModConfig(cfg, "playercollisionmodelsize.json");
        ModelSizeMultiplier = cfg.ModelSizeMultiplier;
    }

    public override void Dispose()
    {
        _harmony?.UnpatchAll("playercollisionmodelsize");
    }
}

[HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "Initialize")]
public static class RepulseAgentsInitializePatch
{
    /// <summary>
    /// GetField returns null if the private field is absent; the ! only hides that, and SetValue
    /// would then throw.
    /// </summary>
    internal static readonly FieldInfo TouchDistField =
        typeof(EntityBehaviorRepulseAgents).GetField("touchdist", BindingFlags.NonPublic | BindingFlags.Instance)!;

    private static readonly FieldInfo IgnorePlayersField =
        typeof(EntityBehaviorRepulseAgents).GetField("ignorePlayers", BindingFlags.NonPublic | BindingFlags.Instance)!;

    public static void Postfix(EntityBehaviorRepulseAgents __instance)
    {
        if (__instance.entity is not EntityPlayer) return;
        IgnorePlayersField.SetValue(__instance, false);
        SetPlayerTouchDistance(__instance);
    }

    internal static void SetPlayerTouchDistance(EntityBehaviorRepulseAgents instance)
    {
        // touchDistanceSq must equal touchDistance squared (0.5 × 0.5 = 0.25), so change the two
        // together.
        instance.entity.touchDistance = 0.5;
        instance.entity.touchDistanceSq = 0.25;
        TouchDistField.SetValue(instance, 0.5);
    }
}

[HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "UpdateColSelBoxes")]
public static class RepulseAgentsUpdateColSelBoxesPatch
{
    public static void Postfix(EntityBehaviorRepulseAgents __instance)
    {
        // Repeats the override after each collision box update, so the 0.5 values are set again
        // whenever that method runs.
        if (__instance.entity is EntityPlayer)
            RepulseAgentsInitializePatch.SetPlayerTouchDistance(__instance);
    }
}

[HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "OnGameTick")]
public static class RepulseAgentsOnGameTickPatch
{
    public static void Prefix(EntityBehaviorRepulseAgents __instance)
    {
        // Runs AfterPhysicsTick before every OnGameTick on this behavior, for all entities, not
        // only players.
        __instance.AfterPhysicsTick();
    }
}

[HarmonyPatch(typeof(EntityBehaviorRepulseAgents), "WalkEntity")]
public static class RepulseAgentsWalkEntityPatch
{
    private static readonly FieldInfo PushVectorField =
        typeof(EntityBehaviorRepulseAgents).GetField("pushVector", BindingFlags.NonPublic | BindingFlags.Instance)!;

    // For player-player pairs the push is computed from box overlap around the collision box centers, scaled by ModelSizeMultiplier.
    public static bool Prefix(EntityBehaviorRepulseAgents __instance, Entity e, ref bool __result)
    {
        if (__instance.entity is not EntityPlayer || e is not EntityPlayer) return true; // vanilla for non-player-player

        // Returning false skips the original, so every player-player case ends with __result true.
        __result = true;
        if (e == __instance.entity) return false;
        if (!e.IsInteractable) return false;

        var selfEntity = __instance.entity;
        var pairPartnerUid = selfEntity.WatchedAttributes.GetTreeAttribute("emotes")?.GetString("pairPartner");
        // The emote pair partner never pushes this player.
        if (!string.IsNullOrEmpty(pairPartnerUid) && pairPartnerUid == (e as EntityPlayer)?.Player?.PlayerUID) return false;

        var cb1 = selfEntity.CollisionBox;
        var cb2 = e.CollisionBox;
        var p1  = selfEntity.Pos;
        var p2  = e.Pos;
        double m = PlayerCollisionModelSizeModSystem.ModelSizeMultiplier;

        // The box centers are in world coordinates: entity position plus the box's local midpoint.
        double x1 = p1.X + (cb1.X1 + cb1.X2) * 0.5;
        double y1 = p1.Y + (cb1.Y1 + cb1.Y2) * 0.5;
        double z1 = p1.Z + (cb1.Z1 + cb1.Z2) * 0.5;
        double x2 = p2.X + (cb2.X1 + cb2.X2) * 0.5;
        double y2 = p2.Y + (cb2.Y1 + cb2.Y2) * 0.5;
        double z2 = p2.Z + (cb2.Z1 + cb2.Z2) * 0.5;

        // Multiplier scales the half-extents so both AABB and push magnitude grow with it.
        double hw1 = (cb1.X2 - cb1.X1) * 0.5 * m, hh1 = (cb1.Y2 - cb1.Y1) * 0.5 * m, hd1 = (cb1.Z2 - cb1.Z1) * 0.5 * m;
        double hw2 = (cb2.X2 - cb2.X1) * 0.5 * m, hh2 = (cb2.Y2 - cb2.Y1) * 0.5 * m, hd2 = (cb2.Z2 - cb2.Z1) * 0.5 * m;

        // Gives the overlap length on each axis. Example: half-width 0.3, centers at x 0 and 0.4,
        // so min(0.3, 0.7) − max(−0.3, 0.1) = 0.2.
        double ox = Math.Min(x1 + hw1, x2 + hw2) - Math.Max(x1 - hw1, x2 - hw2);
        double oy = Math.Min(y1 + hh1, y2 + hh2) - Math.Max(y1 - hh1, y2 - hh2);
        double oz = Math.Min(z1 + hd1, z2 + hd2) - Math.Max(z1 - hd1, z2 - hd2);
        // Boxes that only touch or are apart on any axis produce no push.
        if (ox <= 0 || oy <= 0 || oz <= 0) return false;

        double dx = x1 - x2, dy = y1 - y2, dz = z1 - z2;
        if (double.IsNaN(dx) || double.IsNaN(dy) || double.IsNaN(dz)) return false;

        // Adds to the behavior's own push vector object, which accumulates across partners.
        var push = (Vec3d)PushVectorField.GetValue(__instance)!;
        const double pushMultiplier = 5.0;
        // Pushes along the axis of least overlap, with ties going to X, then Z. An X overlap of
        // 0.2 adds ±1.0. The sign comes from self minus other, so self is pushed away. Coincident
        // centers give Sign 0, so there is no push.
        if (ox <= oy && ox <= oz) push.X += Math.Sign(dx) * ox * pushMultiplier;
        else if (oz <= oy)        push.Z += Math.Sign(dz) * oz * pushMultiplier;
        else                      push.Y += Math.Sign(dy) * oy * pushMultiplier;
        return false;
    }
}
