/*
 * Registers the tool's switches and then parses. Status and update are flags without values;
 * database, connection string and salt require a value. The accessors read the parsed dictionary.
 * A missing string option returns null, and Help is true when asked for or when parsing failed, so
 * bad input falls back to usage text.
 */
namespace Sitecore.Tools.HashStoredIPs
{
    internal class HashStoredIpArgumentParser : ArgumentParser
    {
        /// <summary>
        /// The parameterless base constructor runs first, so keys are registered before Parse,
        /// which rejects any key not yet registered.
        /// </summary>
        public HashStoredIpArgumentParser(string[] argumentsToParse)
        {
            this.RegisterValidKey(Messages.ArgumentKeyStatus, false);
            this.RegisterValidKey(Messages.ArgumentKeyUpdate, false);
            this.RegisterValidKey(Messages.ArgumentKeyDatabase, true);
            this.RegisterValidKey(Messages.ArgumentKeyConnectionString, true);
            this.RegisterValidKey(Messages.ArgumentKeySalt, true);
            this.Parse(argumentsToParse);
        }

        public string ConnectionString
        {
            get
            {
                string connectionString;
                // TryGetValue leaves null when the option is absent.
                this.arguments.TryGetValue(Messages.ArgumentKeyConnectionString, out connectionString);
                return connectionString;
            }
        }

        public bool Help
        {
            get
            {
                if (this.arguments.ContainsKey("Invalid"))
                {
                    return true;
                }
                if (this.arguments.ContainsKey(HelpParam.ToString()))
                {
                    return true;
                }
                return false;
            }
        }

        public bool ResolveStatus
        {
            get
            {
                return this.arguments.ContainsKey(Messages.ArgumentKeyStatus);
            }
        }

        public string Salt
        {
            get
            {
                string salt;
                this.arguments.TryGetValue(Messages.ArgumentKeySalt, out salt);
                return salt;
            }
        }

        public bool UpdateDatabase
        {
            get
            {
                return this.arguments.ContainsKey(Messages.ArgumentKeyUpdate);
            }
        }
    }
}
