/*
 * Replaces $[var:NAME] placeholders in JSON text with values from a variables.json file that is
 * read once, at construction. The file name is relative, so it is resolved against the process's
 * current directory. Its Variables object fills the lookup table and sets IsVariableFileLoaded.
 * HasVariableSignatures and GetMissingVariables scan text with the same pattern.
 * ReplaceVariableSignatures swaps each known name for its value and leaves unknown placeholders in
 * place. Each public method logs and swallows its exceptions, returning false or an empty string
 * instead.
 */
using System;
using System.Collections.Generic;
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dravodor.AutoUpdater.Model
{
    public class ParameterConfigurationService : IParameterConfigurationService
    {
        private const string VARIABLES_FILE_NAME = "variables.json";

        private readonly ILogger<ParameterConfigurationService> logger;

        /// <summary>
        /// Stays null when the file is absent or cannot be read; ReplaceVariableSignatures then
        /// leaves every placeholder untouched.
        /// </summary>
        private Dictionary<string, string> paramDictionary;

        /// <summary>
        /// Matches "$[var:", then one or more characters other than "]", then a closing "]". For
        /// "$[var:DbHost]" the value group is "DbHost".
        /// </summary>
        private static readonly Regex VariableRegex = new Regex(@"\$\[var:(?<value>[^\]]+)\]",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public bool IsVariableFileLoaded { get; private set; }

        public ParameterConfigurationService(ILogger<ParameterConfigurationService> logger)
        {
            this.logger = logger;
            this.InitializeService();
        }

        private void InitializeService()
        {
            try
            {
                if (File.Exists(VARIABLES_FILE_NAME))
                {
                    var jsonText = File.ReadAllText(VARIABLES_FILE_NAME);
                    // Matches property names case-insensitively, so a "variables" key in the file
                    // fills Variables.
                    var jsonVariables = JsonSerializer.Deserialize<AutoUpdaterVariables>(jsonText, new JsonSerializerOptions
                        { PropertyNameCaseInsensitive = true});
                    // A file holding JSON null, or one with no Variables, gives an empty table but
                    // still counts as loaded.
                    paramDictionary = jsonVariables?.Variables ?? new Dictionary<string, string>();
                    IsVariableFileLoaded = true;
                }

            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Error reading file '{FileName}'.", VARIABLES_FILE_NAME);
            }
        }

        public bool HasVariableSignatures(string jsonText)
        {
            try
            {
                if (string.IsNullOrEmpty(jsonText))
                {
                    return false;
                }

                var matches = VariableRegex.Match(jsonText);

                // True as soon as one placeholder is found.
                return matches?.Success ?? false;
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Error while reading variables with signatures");
                return false;
            }
        }

        /// <summary>
        /// Lists every placeholder name still present, in order and with repeats, joined by ", ".
        /// For example, text with $[var:A] and $[var:B] gives "A, B", and text with no placeholder
        /// gives an empty string. Called on the output of ReplaceVariableSignatures, it names the
        /// variables that had no value.
        /// </summary>
        public string GetMissingVariables(string jsonText)
        {
            try
            {
                // A null text makes Matches throw, and the catch turns that into an empty string.
                var matchCollection = VariableRegex.Matches(jsonText);
                var keys = new StringBuilder();
                var first = true;
                foreach (Match match in matchCollection)
                {
                    if (!first)
                    {
                        keys.Append(", ");
                    }
                    keys.Append(match.Groups["value"].Value);
                    first = false;
                }

                return keys.ToString();
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Error while reading variables with signatures");
                return string.Empty;
            }
        }

        public string ReplaceVariableSignatures(string jsonText)
        {
            try
            {
                // Inserts each value as it is, without JSON quoting, and returns a placeholder
                // whose name is not in the table unchanged.
                return Regex.Replace(jsonText, @"\$\[var:(?<key>[^\]]+)\]", match =>
                {
                    var matchKey = match.Groups["key"].Value;
                    if (this.paramDictionary?.TryGetValue(matchKey, out var paramValue) ?? false)
                    {
                        // the value some times remember what it is allready escaped for json, do this to avoid invalid json
                        if (paramValue.Contains("\\") && !paramValue.Contains("\\\\"))
                        {
                            paramValue = EscapeChars(paramValue);
                        }

                        return paramValue;
                    }
                    return match.Value;

                });
            }
            catch (Exception e)
            {
                this.logger.LogError(e, "Error while replacing variables with signatures");
                // On failure, including a null input, the caller gets an empty string, not the
                // original text.
                return "";
            }
        }

        private static string EscapeChars(string input) => input?.Replace(@"\", @"\\");
    }
}
