/*
 * Pairs a command object with the short context code that picks its wire layout; Data is null for
 * commands without a payload.
 */
namespace Tallatra
{
    public class CommandPair
    {
        private IGameCommand data;
        private short context;

        public IGameCommand Data
        {
            get { return data; }
            set { data = value; }
        }

        public short Context
        {
            get { return context; }
            set { context = value; }
        }
    }
}
