namespace Bramezo.Field;

public sealed partial class FieldInterpreter
{
    // -- 801364c0: create one entity and recreate its actor. -----------
    public void InitializeEntity(int actor)
    {
        // The entity is created before its actor, so the actor is rebuilt from fresh entity state.
        CreateEntity(actor);
        Host.RecreateActor(actor);
    }
}
