/*
 * Enumerates five log message kinds, four of them named for a rule action.
 */
namespace CEImport.BaseConnectors;

public enum LogMessages {
  NoRuleIgnored,
  RuleIgnore,
  RuleDelete,
  RuleImport,
  RuleFinalize
}
