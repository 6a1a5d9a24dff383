namespace CalnoDex.Host;

/// <summary>
/// Marks an assembly's <see cref="IGameApp"/> startup class so the platform never names a game type.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class SolderenGameAppAttribute : Attribute
{
    /// <summary>
    /// One per assembly. The type is stored without checking that it implements IGameApp.
    /// </summary>
    public SolderenGameAppAttribute(Type appType) => AppType = appType;
    public Type AppType { get; }
}
