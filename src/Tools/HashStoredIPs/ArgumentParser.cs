/*
 * Turns command-line tokens into a key/value dictionary and checks each key against keys
 * registered beforehand. A token must begin with '/' or '-'. If it also holds '=' or ':', the text
 * after the prefix is split there into a key and a value. A key registered as needing a value is
 * accepted only with one, and a key registered as a flag only without one; anything else records
 * an "Invalid" entry. A lone "?" records the help key and ends parsing, so keys must be registered
 * before Parse runs.
 */
using System;
using System.Collections.Generic;

namespace Sitecore.Tools.HashStoredIPs
{
    public class ArgumentParser
    {
        private const string argumentStarters = "/-";
        internal const char HelpParam = '?';
        private const string keyValueSeperators = "=:";
        /// <summary>
        /// Parsed results. A repeated key keeps the last value seen, so "/db=a /db=b" leaves "b".
        /// The "Invalid" entry marks a failed parse.
        /// </summary>
        protected Dictionary<string, string> arguments = new Dictionary<string, string>();
        /// <summary>
        /// Maps each accepted key to whether it must carry a value.
        /// </summary>
        protected Dictionary<string, bool> registeredValidKeys = new Dictionary<string, bool>();

        public ArgumentParser(string[] argumentsToParse)
          : this()
        {
            this.Parse(argumentsToParse);
        }

        public ArgumentParser()
        {
        }

        public bool Invalid
        {
            get
            {
                // True after an empty argument list, an unknown key, a key whose value presence
                // breaks its registration, or a token without a prefix.
                return this.arguments.ContainsKey("Invalid");
            }
        }

        protected void AddKeyValuePair(string key, string value)
        {
            if (!this.arguments.ContainsKey(key))
            {
                this.arguments.Add(key, value);
            }
            else
            {
                this.arguments[key] = value;
            }
        }

        public Dictionary<string, string> Parse(string[] argumentList)
        {
            try
            {
                // Empty input is treated as invalid, so callers fall back to help.
                if ((argumentList == null) || (argumentList.Length == 0))
                {
                    this.arguments.Add("Invalid", "true");
                    return this.arguments;
                }
                foreach (string argument in argumentList)
                {
                    // Only an exact "?" matches here. "/?" takes the prefix path with key "?" and
                    // is invalid unless "?" is registered.
                    if (argument.Equals(HelpParam.ToString()))
                    {
                        this.AddKeyValuePair(HelpParam.ToString(), "true");
                        break;
                    }
                    char? argumentStarter = this.ResolveArgumentStarterCharIfAny(argument);
                    // The separator is searched in the whole token. The first '=' or ':' found
                    // wins, so "/cs:a=b" splits on ':' into key "cs" and value "a=b".
                    char? keyValueSeparator = this.KeyValueSeperatorCharIfAny(argument);
                    if (argumentStarter.HasValue)
                    {
                        string value;
                        string key = argument.Substring(1, argument.Length - 1);
                        if (keyValueSeparator.HasValue)
                        {
                            // A limit of 2 keeps any later separators inside the value.
                            string[] keyAndValue = key.Split(new char[] { keyValueSeparator.Value }, 2);
                            key = keyAndValue[0];
                            value = keyAndValue[1];
                        }
                        else
                        {
                            value = null;
                        }
                        // Value presence must match the registration: "/salt=x" passes only if
                        // salt expects a value, and "/status" only if status does not.
                        if (this.registeredValidKeys.ContainsKey(key) && (this.registeredValidKeys[key] && (value != null)))
                        {
                            this.AddKeyValuePair(key, value);
                        }
                        else if (this.registeredValidKeys.ContainsKey(key) && (!this.registeredValidKeys[key] && (value == null)))
                        {
                            this.AddKeyValuePair(key, null);
                        }
                        else
                        {
                            this.AddKeyValuePair("Invalid", "true");
                            // Parsing stops at the first bad option, while a token without a
                            // prefix below marks the parse invalid and parsing continues.
                            break;
                        }
                    }
                    else
                    {
                        this.AddKeyValuePair("Invalid", "true");
                    }
                }
                return this.arguments;
            }
            catch (ArgumentOutOfRangeException exception)
            {
                // Rewraps the exception as a plain Exception that carries the original message and
                // stack trace in its text.
                throw new Exception("Arguments out of range." + exception.Message + Environment.NewLine + exception.StackTrace);
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate registration.
        /// </summary>
        protected void RegisterValidKey(string keyName, bool expectValue)
        {
            this.registeredValidKeys.Add(keyName, expectValue);
        }

        private char? ResolveArgumentStarterCharIfAny(string argument)
        {
            if (!string.IsNullOrEmpty(argument) && argumentStarters.IndexOf(argument[0]) >= 0)
            {
                return argument[0];
            }
            return null;
        }

        private char? KeyValueSeperatorCharIfAny(string argument)
        {
            return this.ResolveOperatorCharIfAny(keyValueSeperators, argument);
        }

        private char? ResolveOperatorCharIfAny(string validOperatorChars, string argument)
        {
            int index = argument.IndexOfAny(validOperatorChars.ToCharArray());
            // Requiring index > 0 ignores a separator in the first position.
            if (index > 0)
            {
                return argument[index];
            }
            return null;
        }
    }
}
