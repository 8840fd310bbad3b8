// A plain stand-in for the game's API.
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public abstract class ModSystem
{
    public virtual void Start(ICoreAPI api) { }
    public virtual void StartServerSide(ICoreServerAPI api) { }
    public virtual void Dispose() { }
}

public interface ICoreAPI
{
    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T config, string filename);
}

public record Player(string PlayerUID);
