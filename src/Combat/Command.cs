/*
 * Immutable value record for one combat command: its sequence, the tick it applies on, its kind,
 * actor, target, and a payload of extra parameters.
 */
namespace Protocol1401.Combat
{
    public readonly record struct Command
    {
        /// <summary>
        /// Lets new Command() run the initializers below, but default(Command) still leaves
        /// DefinitionId at 0.
        /// </summary>
        public Command()
        {
        }

        public long Seq { get; init; }
        public long ApplyTick { get; init; }
        public CommandKind Kind { get; init; }
        public long ActorId { get; init; }
        public long TargetId { get; init; }
        public int DefinitionId { get; init; } = -1;
        public long ExpectedRevision { get; init; }
        public long Flags { get; init; }
        public CommandPayload Payload { get; init; } = new CommandPayload();
    }
}
