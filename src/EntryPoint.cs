/*
 * Declares contracts for startup and app registration, plus an entry point that passes arguments
 * to MelsaTia.Main.MainEntry and returns its exit code.
 */
using System;

namespace MelsaTia
{
    public interface IStartupRegistration
    {
        void Set(bool enabled, string executable);
    }

    public interface IAppRegistration
    {
        void Register(string executable);
        void Remove();
    }

    public class EntryPoint
    {
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Fully qualified because the simple name Main would resolve to this method.
            return MelsaTia.Main.MainEntry(args);
        }
    }
}
