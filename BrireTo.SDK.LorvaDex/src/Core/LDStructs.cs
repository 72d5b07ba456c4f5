/*
 * Holds an empty internal class and ProcessResult, a process run's completion flag, optional exit
 * code, and output and error text.
 */
using System.Runtime.CompilerServices;
using System.Security;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    internal class LDStructs
    {
        public LDStructs()
        {

        }
    }

    public struct ProcessResult
    {
        public bool Completed { get; set; }
        public int? ExitCode { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
    } 
}
