/*
 * Declares the phases a combat command passes through and the rules contract that executes one
 * against a world.
 */
namespace CalnoDex.Combat;
public enum CommandPhase : byte { Idle, BeforeAction, Committed, Executing, Executed, Cancelled, Resolved, Failed } 
public interface ICombatRules<TWorld, TCommand> where TWorld : class where TCommand : struct 
{ CommandResult Execute(TWorld world, in TCommand command, CommandExecutor<TWorld, TCommand> executor); }
