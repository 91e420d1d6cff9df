/*
 * Simple pair of settable Name and Value strings for one worker option.
 */
namespace TalraNix.Client.WPF.Controls
{
    public class WorkerOption
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
