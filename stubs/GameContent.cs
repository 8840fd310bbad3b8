// A plain stand-in for the game's API.
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

public class EntityBehaviorRepulseAgents(Entity entity) : EntityBehavior(entity)
{
    // The push gathered in a tick is applied over one physics tick.
    public const double PhysicsTickSeconds = 1 / 60.0;
    private double touchdist;
    private bool ignorePlayers;
    private Vec3d pushVector = new();

    public override void Initialize()
    {
        ignorePlayers = entity is EntityPlayer;
        UpdateColSelBoxes();
    }

    public virtual void UpdateColSelBoxes()
    {
        touchdist = (entity.CollisionBox.X2 - entity.CollisionBox.X1) / 2.0;
        entity.touchDistance = touchdist;
        entity.touchDistanceSq = touchdist * touchdist;
    }

    public override void OnGameTick(float deltaTime)
    {
        pushVector = new Vec3d();
        foreach (var e in entity.LoadedEntities)
        {
            if (e == entity || (ignorePlayers && e is EntityPlayer)) continue;
            if (HorizontalDistance(e) < touchdist + e.touchDistance && !WalkEntity(e)) break;
        }
    }

    protected virtual bool WalkEntity(Entity e)
    {
        double distance = HorizontalDistance(e), overlap = touchdist + e.touchDistance - distance;
        if (distance == 0) return true;
        pushVector.X += (entity.Pos.X - e.Pos.X) / distance * overlap;
        pushVector.Z += (entity.Pos.Z - e.Pos.Z) / distance * overlap;
        return true;
    }

    public override void AfterPhysicsTick()
    {
        entity.Pos.Motion.X += pushVector.X * PhysicsTickSeconds;
        entity.Pos.Motion.Y += pushVector.Y * PhysicsTickSeconds;
        entity.Pos.Motion.Z += pushVector.Z * PhysicsTickSeconds;
    }

    private double HorizontalDistance(Entity e) => Math.Sqrt(Math.Pow(entity.Pos.X - e.Pos.X, 2) + Math.Pow(entity.Pos.Z - e.Pos.Z, 2));
}
