/*
 * Turns command-line arguments into three flags. Each argument is lower-cased and stripped of
 * every '/', '-' and '\', so "/Quiet", "-quiet" and "--QUIET" all become the key "quiet". The
 * flags are then set from which keys are present, and Install and Uninstall can both end up true.
 */
using System;
using System.Collections;

namespace Examples.Bootstrapper
{
    public class Option
    {
        /// <summary>
        /// Constructor to initialise and evaluate command line options
        /// </summary>
        /// <param name="args">Standard Main(String[] args) arguments</param>
        public Option(string[] args)
        {
            Hashtable options = new Hashtable();
            foreach (string arg in args)
            {
                string argument = arg.ToLower().Replace("/", "").Replace("-", "").Replace("\\", "");
                // Hashtable.Add throws on a repeated key, so passing "/q" together with "-q" makes
                // the constructor fail.
                options.Add(argument, arg);
            }

            if (options["silent"] != null || options["quiet"] != null || options["q"] != null || options["s"] != null)
            {
                Install = true;
                Silent = true;
            }
            if (options["install"] != null || options["package"] != null || options["update"] != null || options["auto"] != null)
            {
                Install = true;
            }
            if (options["uninstall"] != null)
            {
                Uninstall = true;
            }
        }

        public bool Uninstall { get; set; }
        public bool Install { get; set; }
        public bool Silent { get; set; }
    }
}
