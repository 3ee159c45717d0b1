/*
 * Validation script with an empty body, so its behaviour all comes from ValidationScriptBase.
 */
using CEScriptObjects;

public class SampleValidation : ValidationScriptBase
{
}
