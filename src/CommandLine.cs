using System;

namespace OblaLio
{
    /// <summary>
    /// CommandLine is used as a singleton.  The program's own arguments are read once into a single static
    /// instance, and the private constructor prevents multiple instances.
    /// </summary>
    public class CommandLine
    {
        const string tsccKeyOption = "/tscckey:";

        int tsccKey;

        /// <summary>
        /// Gets the single instance that holds the program's command line settings.
        /// </summary>
        public static CommandLine Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Gets the TSCC encode key given as /tscckey:N (any case), 0 when it is absent or not a number.
        /// </summary>
        public int TSCCKey
        {
            get { return tsccKey; }
        }

        CommandLine()
        {
            foreach (String argument in Environment.GetCommandLineArgs())
            {
                if (argument.StartsWith(tsccKeyOption, StringComparison.OrdinalIgnoreCase))
                {
                    // A value that is not a number leaves the key at 0.
                    Int32.TryParse(argument.Substring(tsccKeyOption.Length), out tsccKey);
                }
            }
        }

        /// <summary>
        /// Created once when the type first loads. Instance reads only from this instance.
        /// </summary>
        static CommandLine instance = new CommandLine();
    }
}
