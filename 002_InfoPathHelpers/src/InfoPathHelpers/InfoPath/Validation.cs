/*
 * Checks InfoPath field values during XML validation events against length, email-pattern and type
 * rules, and reports failures back to the form. Each rule has shorter overloads that fill in
 * default flags and messages and pass them to a full version. The full version reads the field
 * text from eventArgs.Site.Value and returns true at once for rule and schema validation
 * operations; otherwise it returns whether the value passed. Every failure goes through one
 * private path that may show a warning MessageBox and then always calls eventArgs.ReportError.
 * ValidationMessage carries the caption, short message and details used by both the dialog and the
 * reported error.
 */
using Microsoft.Office.InfoPath; 
using System; 
using System.Windows.Forms; 
using System.Text.RegularExpressions; 

namespace InfoPathHelpers.InfoPath
{ 
#region Validators 

    /// <summary> 
    /// This class provides methods for event-time validation of 
    /// field data entering a form. XmlValidatingEventArgs is 
    /// the type of object passed to the method. eventArgs.ReportError has 
    /// the ability to validate multiple conditions (similar to if ... else 
    /// if). This class has options for MessageBox and task pane error handling. 
    /// 
    /// Example: 
    /// Validation.MaxLength(eventArgs, 20, true, new ValidationMessage("You messed it up!", "This is the message", "These are the message details")); 
    /// </summary> 
    public static class Validation 
    { 
        /// <summary>
        /// Each member's name is concatenated into the default IsOfType messages, so Integer yields
        /// text such as "The value must be a valid Integer".
        /// </summary>
        public enum ValidatedTypes { Integer, Double, Boolean, DateTime } 
     
        /// <summary>
        /// Uses no dialog and the default too-many-characters message.
        /// </summary>
        public static bool MaxLength(XmlValidatingEventArgs eventArgs, int maxLength) 
        { 
            return MaxLength(eventArgs, maxLength, false); 
        } 
     
        public static bool MaxLength(XmlValidatingEventArgs eventArgs, int maxLength, bool showDialog) 
        { 
            // The limit is built into the details text, so a maxLength of 20 reads "This field
            // allows only 20 characters".
            return MaxLength(eventArgs, maxLength, showDialog, new ValidationMessage("Invalid Entry", "Too many characters entered", "This field allows only " + maxLength + " characters")); 
        } 
     
        public static bool MaxLength(XmlValidatingEventArgs eventArgs, int maxLength, bool showDialog, ValidationMessage invalidMessage) 
        { 
            // Rule and schema validation operations pass unconditionally, so the checks below run
            // only for other operations, including load-time validation. Every full overload in
            // this class starts with this same test.
            if (eventArgs.Operation == XmlOperation.ValidateRule || eventArgs.Operation == XmlOperation.ValidateSchema) 
                return true; 
     
     
            string fieldValue = eventArgs.Site.Value; 
     
            // The limit is inclusive: with maxLength 20, a 20-character value passes and a
            // 21-character value fails. An empty value always passes, because blanks get no
            // separate handling here.
            if (fieldValue.Length > maxLength) 
            { 
                HandleValidationFailure(eventArgs, invalidMessage, showDialog); 
                return false; 
            } 
            return true; 
        } 
     
        public static bool MinLength(XmlValidatingEventArgs eventArgs, int minLength) 
        { 
            // Defaults to rejecting blank values and showing no dialog.
            return MinLength(eventArgs, minLength, false, false); 
        } 
     
        public static bool MinLength(XmlValidatingEventArgs eventArgs, int minLength, bool allowBlanks, bool showDialog) 
        { 
            // Two messages are built so that a blank entry can be reported differently from one
            // that is merely too short.
            return MinLength(eventArgs, 
                             minLength, 
                             allowBlanks, 
                             showDialog, 
                             new ValidationMessage("Invalid Entry", "Too few characters entered", "This field must contain at least " + minLength + " characters"), 
                             new ValidationMessage("Blank Entry", "Cannot be blank.", "This field must contain at least " + minLength + " characters")); 
        } 
     
        public static bool MinLength(XmlValidatingEventArgs eventArgs, int minLength, bool allowBlanks, bool showDialog, ValidationMessage invalidMessage, ValidationMessage blankMessage) 
        { 
            if (eventArgs.Operation == XmlOperation.ValidateRule || eventArgs.Operation == XmlOperation.ValidateSchema) 
                return true; 
     
     
            string fieldValue = eventArgs.Site.Value; 
     
            bool empty = string.IsNullOrEmpty(fieldValue); 
            bool validLength = fieldValue.Length >= minLength; 
     
            // Blank and short values are separate cases. With minLength 3 and allowBlanks false,
            // "" gets the blank message, "ab" gets the invalid message and "abc" passes. With
            // allowBlanks true, "" passes even though it is shorter than minLength.
            if (!empty && !validLength) 
            { 
                HandleValidationFailure(eventArgs, invalidMessage, showDialog); 
                return false; 
            } 
            else if (empty && !allowBlanks) 
            { 
                HandleValidationFailure(eventArgs, blankMessage, showDialog); 
                return false; 
            } 
     
            return true; 
        } 
     
        public static bool IsEmail(XmlValidatingEventArgs eventArgs) 
        { 
            // Defaults to rejecting blank values and showing no dialog.
            return IsEmail(eventArgs, false, false); 
        } 
     
        public static bool IsEmail(XmlValidatingEventArgs eventArgs, bool allowBlanks, bool showDialog) 
        { 
            return IsEmail(eventArgs, 
                           allowBlanks, 
                           showDialog, 
                           new ValidationMessage("Invalid Entry", "Invalid email address entered.", "This field allows valid email addresses only."), 
                           new ValidationMessage("Blank Entry", "Cannot be blank.", "This field allows valid email addresses only.")); 
             
        } 
     
        public static bool IsEmail(XmlValidatingEventArgs eventArgs, bool allowBlanks, bool showDialog, ValidationMessage invalidMessage, ValidationMessage blankMessage) 
        { 
            if (eventArgs.Operation == XmlOperation.ValidateRule || eventArgs.Operation == XmlOperation.ValidateSchema) 
                return true; 
     
     
            string fieldValue = eventArgs.Site.Value; 
     
            bool empty = string.IsNullOrEmpty(fieldValue); 
            // An empty value skips the regex and leaves emailValid false, so the blank branch
            // below decides the result instead of the invalid-address branch.
            bool emailValid = !empty && Regex.IsMatch(fieldValue, @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$"); 
     
            if (!empty && !emailValid) 
            { 
                HandleValidationFailure(eventArgs, invalidMessage, showDialog); 
                return false; 
            } 
            else if (empty && !allowBlanks) 
            { 
                HandleValidationFailure(eventArgs, blankMessage, showDialog); 
                return false; 
            } 
     
            return true; 
        } 
     
        /// <summary> 
        /// Implements basic type validation and blank field checking. 
        /// </summary> 
        public static bool IsOfType(XmlValidatingEventArgs eventArgs, ValidatedTypes type) 
        { 
            // Defaults to rejecting blank values and showing no dialog.
            return IsOfType(eventArgs, type, false, false); 
        } 
     
        /// <summary> 
        /// Implements basic type validation and blank field checking. 
        /// </summary> 
        public static bool IsOfType(XmlValidatingEventArgs eventArgs, ValidatedTypes type, bool allowBlanks, bool showDialog) 
        { 
            return IsOfType(eventArgs, 
                            type,
                            allowBlanks, 
                            showDialog, 
                            new ValidationMessage("Invalid Entry", "The value must be a valid " + type, "This field must contain a valid " + type + "."), 
                            new ValidationMessage("Blank Entry", "Cannot be blank.", "This field must contain a valid " + type + ".")); 
        } 
     
        public static bool IsOfType(XmlValidatingEventArgs eventArgs, ValidatedTypes type, bool allowBlanks, bool showDialog, ValidationMessage invalidMessage, ValidationMessage blankMessage) 
        { 
            if (eventArgs.Operation == XmlOperation.ValidateRule || eventArgs.Operation == XmlOperation.ValidateSchema) 
                return true; 
     
     
            string fieldValue = eventArgs.Site.Value; 
     
            bool empty = string.IsNullOrEmpty(fieldValue); 
            // Starts false so that any type value without a matching case below counts as a
            // mismatch.
            bool typeMatch = false; 
     
            switch (type) 
            { 
                case ValidatedTypes.Integer: 
                    int intValue; 
                    // int.TryParse accepts only whole numbers within Int32 range, so "12.5" or
                    // "3000000000" fail here, while "12.5" passes as Double.
                    typeMatch = int.TryParse(fieldValue, out intValue); 
                    break; 
                case ValidatedTypes.Double: 
                    double doubleValue; 
                    // double.TryParse and DateTime.TryParse use the current culture, so the
                    // decimal separators and date formats that pass depend on the machine's
                    // settings.
                    typeMatch = double.TryParse(fieldValue, out doubleValue); 
                    break; 
                case ValidatedTypes.Boolean: 
                    Boolean boolValue; 
                    // Boolean.TryParse accepts "true" or "false" in any letter case, but not "1",
                    // "0" or "yes".
                    typeMatch = Boolean.TryParse(fieldValue, out boolValue); 
                    break; 
                case ValidatedTypes.DateTime: 
                    DateTime dateValue; 
                    typeMatch = DateTime.TryParse(fieldValue, out dateValue); 
                    break; 
            } 
     
            // An empty value also fails every TryParse, so the empty check must come first in this
            // condition; otherwise blanks would get the invalid message even when allowBlanks is
            // true.
            if (!empty && !typeMatch) 
            { 
                HandleValidationFailure(eventArgs, invalidMessage, showDialog); 
                return false; 
            } 
            else if (empty && !allowBlanks) 
            { 
                HandleValidationFailure(eventArgs, blankMessage, showDialog); 
                return false; 
            } 
     
            return true; 
        } 
     
        /// <summary>
        /// Shared failure path for all validators. The dialog is skipped during ValidateOnLoad even
        /// when showDialog is true, but the error is still reported in every case.
        /// </summary>
        private static void HandleValidationFailure(XmlValidatingEventArgs eventArgs, ValidationMessage message, bool showDialog) 
        { 
            if (eventArgs.Operation != XmlOperation.ValidateOnLoad && showDialog) 
                ShowValidationWarning(message); 
             
            ReportError(eventArgs, message); 
        } 
     
        private static void ShowValidationWarning(ValidationMessage message) 
        { 
            // Uses MessageDetails as the body and Caption as the title, with a single OK button;
            // the call blocks until the user dismisses it.
            MessageBox.Show(message.MessageDetails, 
                            message.Caption, 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Warning); 
        } 
        private static void ReportError(XmlValidatingEventArgs eventArgs, ValidationMessage message) 
        { 
            // Attaches the short Message and the longer MessageDetails to the validated node
            // itself, so the form shows the error on that field.
            eventArgs.ReportError(eventArgs.Site, false, message.Message, message.MessageDetails); 
        } 
    } 
     
    /// <summary> 
    /// Use this class to populate error or warning messages. 
    /// </summary> 
    public class ValidationMessage 
    { 
        /// <summary>
        /// Leaves all three strings null until they are set through the properties.
        /// </summary>
        public ValidationMessage() 
        { 
        } 
     
        /// <summary>
        /// Caption titles the dialog. Message is the short error text reported to the form.
        /// MessageDetails serves both as the dialog body and as the reported details.
        /// </summary>
        public ValidationMessage(string caption, string message, string messageDetails) 
        { 
            Caption = caption; 
            Message = message; 
            MessageDetails = messageDetails; 
        } 
     
        public string Caption { get; set; } 
        public string Message { get; set; } 
        public string MessageDetails { get; set; } 
    } 
     
    #endregion 
} 
