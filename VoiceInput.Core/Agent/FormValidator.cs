using System.Globalization;

namespace VoiceInput.Core.Agent;

/// <summary>
/// Turns what the user typed or clicked on the agent card into a form field's value, and checks
/// that a required field has one before the form is sent.
/// </summary>
public static class FormValidator
{
    /// <summary>
    /// The typed value in the field's type, or null when it does not convert (the card then leaves
    /// the field out). Examples: boolean "yes" gives true; integer "12" gives 12L and "1.5" null;
    /// number "1.5" gives 1.5; multiselect "a, b" gives ["a", "b"]; a field with options takes an
    /// option's value or label and gives its value, anything else null.
    /// </summary>
    public static object? ConvertValue(AgentFormField field, string raw)
    {
        string text = raw.Trim();
        switch (field.Type)
        {
            case "boolean":
                if (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("yes", StringComparison.OrdinalIgnoreCase)) return true;
                if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text.Equals("no", StringComparison.OrdinalIgnoreCase)) return false;
                return null;
            case "integer":
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole) ? whole : null;
            case "number":
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : null;
            case "multiselect":
                string[] picked = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return picked.Length > 0 ? picked : null;
        }
        if (field.Options is { Count: > 0 } options)
        {
            var option = options.FirstOrDefault(o =>
                string.Equals(o.Name, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(o.Label, text, StringComparison.OrdinalIgnoreCase));
            return option?.Name;
        }
        return text.Length > 0 ? text : null;
    }

    /// <summary>
    /// Null when the value is fine, else the message to show: a missing value fails a required
    /// field. Example: a required "Name" left empty gives "Name is required.".
    /// </summary>
    public static string? ValidateField(AgentFormField field, object? value)
    {
        string name = field.Title ?? field.Key;
        bool missing = value is null || (value is string s && s.Length == 0) || (value is string[] { Length: 0 });
        return missing && field.Required == true ? name + " is required." : null;
    }
}
