// A plain stand-in for the game's API.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities;

public class TreeAttribute : Dictionary<string, object>
{
    public TreeAttribute GetTreeAttribute(string key) => this.GetValueOrDefault(key) as TreeAttribute;
    public string GetString(string key) => this.GetValueOrDefault(key) as string;
}

public class EntityPos
{
    public double X, Y, Z;
    public Vec3d Motion = new();
}

// Joins the world's loaded entities that it is given.
public class Entity
{
    public readonly List<Entity> LoadedEntities;
    public double touchDistance, touchDistanceSq;
    public bool IsInteractable = true;
    public TreeAttribute WatchedAttributes = new();
    public Cuboidf CollisionBox = new(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
    public EntityPos Pos = new();

    public Entity(List<Entity> loadedEntities) => (LoadedEntities = loadedEntities).Add(this);
}

public class EntityPlayer(List<Entity> loadedEntities, string playerUID) : Entity(loadedEntities)
{
    public Player Player = new(playerUID);
}

// The game calls behaviours through this class.
public abstract class EntityBehavior(Entity entity)
{
    public Entity entity = entity;
    public virtual void Initialize() { }
    public virtual void OnGameTick(float deltaTime) { }
    public virtual void AfterPhysicsTick() { }
}
