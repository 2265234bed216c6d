namespace PrilaRen
{
    /// <summary>
    /// One step of the payload: the program to run, its arguments and the phase it belongs to.
    /// </summary>
    public class PayloadActionItem
    {
        public string phase { get; set; }
        public string file { get; set; }
        /// <summary>
        /// {LogDir} is replaced by the folder of the run's log before the program starts.
        /// </summary>
        public string args { get; set; }
    }
}
