/*
 * Holds a GameNvPending state together with a GameNvValueSource; both readonly fields are set only
 * by the constructor.
 */
namespace PaviseApp
{
    internal sealed class GameNvProfileDecision
    {
        internal readonly GameNvPending State;
        internal readonly GameNvValueSource Source;

        internal GameNvProfileDecision(GameNvPending state, GameNvValueSource source)
        {
            this.State = state;
            this.Source = source;
        }
    }
}
