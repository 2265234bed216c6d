/*
 * Holds one installer option's id, name, phase, actions, and checked state, which defaults to
 * true.
 */
namespace PrilaRen
{
    public class InstallerOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool DefaultChecked { get; set; } = true;
        public string ActionPhase { get; set; }
        public PayloadActionItem[] Actions { get; set; }
    }
}
