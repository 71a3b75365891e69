/*
 * Turns command-line switches into read-only settings using Mono.Options, then logs each setting
 * at debug level. A parse error is logged as a warning instead of being thrown, so the object is
 * still built, holding whatever values were set before the error.
 */
using System;
using System.Collections.Generic;
using log4net;
using Mono.Options;

namespace WebAgent
{
    public class Arguments
    {
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(Arguments));

        public bool Login { get; private set; }

        public bool NoBrowser { get; private set; }

        public bool Update { get; private set; }

        public string Model { get; private set; }

        public bool OptOut { get; private set; }

        public bool Uninstall { get; private set; }

        public Arguments(IEnumerable<string> args)
        {
            // A switch without "=" sets its flag to true when present, and a trailing minus, as in
            // login-, passes null and clears it. "model=" needs a value, which is stored
            // unchanged.
            var p = new OptionSet
            {
                {"login", o => Login = o != null},
                {"nobrowser", o => NoBrowser = o != null},
                {"update", o => Update = o != null},
                {"model=", o => Model = o},
                {"optout", o => OptOut = o != null},
                {"uninstall", o => Uninstall = o != null},
            };

            try
            {
                p.Parse(args);

                Log.DebugFormat("login - {0}", Login);
                Log.DebugFormat("nobrowser - {0}", NoBrowser);
                Log.DebugFormat("update - {0}", Update);
                Log.DebugFormat("model - {0}", Model);
                Log.DebugFormat("optout - {0}", OptOut);
                Log.DebugFormat("uninstall - {0}", Uninstall);
            }
            catch (OptionException ex)
            {
                // Swallowing OptionException means the constructor never fails on bad input.
                Log.Warn("Exception while parsing arguments", ex);
            }
        }
    }
}
