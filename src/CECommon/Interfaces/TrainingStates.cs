/*
 * Three training states that an extraction result reports through TrainingState.
 */
namespace CECommon.Interfaces
{
    public enum TrainingStates { Original, PreventExtraction, Template }
}
