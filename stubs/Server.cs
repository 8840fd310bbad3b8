// A plain stand-in for the game's API.
using System.Text.Json;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface ICoreServerAPI : ICoreAPI { }

// Keeps mod configs as JSON files in the folder it is given.
public class ServerCoreAPI(string modConfigFolder) : ICoreServerAPI
{
    public T LoadModConfig<T>(string filename)
    {
        var path = Path.Combine(modConfigFolder, filename);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T config, string filename)
    {
        Directory.CreateDirectory(modConfigFolder);
        File.WriteAllText(Path.Combine(modConfigFolder, filename), JsonSerializer.Serialize(config));
    }
}
