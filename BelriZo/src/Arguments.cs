/*
 * Options from the command line, filled in by Program.ParseArguments or by the test settings in
 * Main; the debugger summary leaves out RaportDir.
 */
namespace BelriZo
{
    [System.Diagnostics.DebuggerDisplay("Nip={Nip}, ServiceMode={ServiceMode}, Input={Input}, SeriesInput={SeriesInput}, Output={Output}")]
    public class Arguments
    {
        public string Nip { get; set; }
        public bool ServiceMode { get; set; }
        public string Input { get; set; }
        public string SeriesInput { get; set; }
        public string Output { get; set; }
        public string RaportDir { get; set; }
    }
}
