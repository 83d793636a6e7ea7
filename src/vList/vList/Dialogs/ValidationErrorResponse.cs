using System.Collections.Generic;

namespace vList.Dialogs
{
    /// <summary>
    /// Server's reply when submitted data fails validation; errors holds per-field problem lists.
    /// </summary>
    public class ValidationErrorResponse
    {
        public string message { get; set; }  // General error message
        public Dictionary<string, string[]> errors { get; set; }  // Field-level validation errors
    }
}
