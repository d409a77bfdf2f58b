using System;
using System.Threading.Tasks;

namespace SalesInsightUtilityExe
{
    /// <summary>
    /// RelayCommand runs an asynchronous action, such as a discovery, when a bound button is pressed.
    /// </summary>
    public class RelayCommand : SimpleRelayCommand
    {
        public RelayCommand(Func<Task> execute, Func<bool> canExecute)
            : base(async () => await execute(), canExecute)
        {
        }
    }
}
