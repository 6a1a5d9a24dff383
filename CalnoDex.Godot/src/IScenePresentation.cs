/*
 * Contract for a scene that prepares itself asynchronously before it is presented.
 */
namespace CalnoDex;

using System.Threading.Tasks;

public interface IScenePresentation
{
    Task PrepareForPresentation();
}
