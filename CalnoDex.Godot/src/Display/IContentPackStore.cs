/*
 * Contract for installing, removing and enabling content packs, exposing the current pack set.
 */
namespace CalnoDex.Display;

using System.Collections.Generic;

public interface IContentPackStore
{
    CalnoDex.Install.ContentPackSet Packs { get; }
    string InstallPack(string zipPath);
    void RemovePack(string id);
    void EnablePacks(IReadOnlyList<string> ids);
}
