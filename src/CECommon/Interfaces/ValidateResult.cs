namespace CECommon.Interfaces
{
    /// <summary>
    /// One finding of a settings check, optionally with child findings. Note is the weight of a
    /// plain finding (the service refuses a configuration or account that has Note leaves).
    /// </summary>
    [Serializable]
    public class ValidateResult
    {
        public enum Weights { Note, Warning, Error, Critical }

        public enum ObjectTypes { Other, Profile, ActivityConfiguration, Entry, Extraction, Validation, LocationVariant, Rulesflow, License }

        public ValidateResult(string errString, Weights weight = Weights.Note, ObjectTypes objectType = ObjectTypes.Other, List<ValidateResult> results = null)
        {
            ErrString = errString;
            Weight = weight;
            ObjectType = objectType;
            Results = results ?? new List<ValidateResult>();
        }

        public string ErrString { get; set; }
        public Weights Weight { get; set; }
        public ObjectTypes ObjectType { get; set; }
        public string ObjectTypeString { get; set; }
        public Guid ObjectId { get; set; }
        public string ObjectName { get; set; }
        public List<ValidateResult> Results { get; set; }
    }
}
