/*
 * Checks the value of an InfoPath node that is being changed, from inside a validating event
 * handler, against a maximum length, a minimum length, an e-mail pattern or a parse type. Each
 * check has shorter overloads that fill in default flags and default ValidationMessage texts, then
 * call the fullest overload. That overload returns true at once for a None or Delete operation,
 * reads eventArgs.Site.Value, and on failure calls HandleValidationFailure.
 * HandleValidationFailure shows a warning box only when showDialog is set and the operation is not
 * an Insert, and it reports the error on the site in every case. The bool result tells the caller
 * whether the value passed, and no state is kept between calls.
 */
#region

using System.Windows.Forms;
using Microsoft.Office.InfoPath;
using System;
using System.Text.RegularExpressions;

#endregion

// ReSharper disable CheckNamespace
namespace InfoPathHelpers
{
    public static class Validation
    {
        /// <summary>
        /// Picks which TryParse IsOfType runs; the enum name also goes into the default texts, so
        /// Double gives "a valid Double".
        /// </summary>
        public enum ValidatedTypes
        {
            Integer,
            Double,
            Boolean,
            DateTime
        }


        // ---- MAX LENGTH
        public static bool MaxLength(XmlValidatingEventArgs eventArgs, int maxLength)
        {
            // With showDialog false, a failure is only reported on the node and no box appears.
            return MaxLength(eventArgs, maxLength, false);
        }

        public static bool MaxLength(XmlValidatingEventArgs eventArgs, int maxLength, bool showDialog)
        {
            // The default details are built from the limit, so a maxLength of 10 gives "This field
            // allows only 10 characters".
            return MaxLength(eventArgs, maxLength, showDialog,
                             new ValidationMessage
                                 {
                                     Caption = "Invalid Entry",
                                     Message = "Too many characters entered",
                                     MessageDetails = "This field allows only " + maxLength + " characters"
                                 });
        }

        public static bool MaxLength(XmlValidatingEventArgs eventArgs, int maxLength, bool showDialog, ValidationMessage invalidMessage)
        {
            // A None or Delete operation passes before the value is read, so removing a node never
            // fails this check.
            if (eventArgs.Operation == XmlOperation.None
                 || eventArgs.Operation == XmlOperation.Delete)
                return true;

            var requestedValue = eventArgs.Site.Value;

            // With a maxLength of 5, "abcdef" (6 characters) fails and "abcde" passes; an empty
            // value always passes here.
            if (requestedValue.Length > maxLength)
            {
                HandleValidationFailure(eventArgs, invalidMessage, showDialog);
                return false;
            }

            return true;
        }


        // ---- MIN LENGTH
        public static bool MinLength(XmlValidatingEventArgs eventArgs, int minLength)
        {
            // Blanks are refused and no dialog is shown, so an empty value fails with the blank
            // message.
            return MinLength(eventArgs, minLength, false, false);
        }

        public static bool MinLength(XmlValidatingEventArgs eventArgs, int minLength, bool allowBlanks, bool showDialog)
        {
            // Two messages follow: the first is used for a non-blank value that is too short, the
            // second for an empty one.
            return MinLength(eventArgs, minLength, allowBlanks, showDialog,
                             new ValidationMessage
                                 {
                                     Caption = "Invalid Entry",
                                     Message = "Too few characters entered",
                                     MessageDetails = "This field must contain at least " + minLength + " characters"
                                 },
                             new ValidationMessage
                                 {
                                     Caption = "Blank Entry",
                                     Message = "Cannot be blank.",
                                     MessageDetails = "This field must contain at least " + minLength + " characters"
                                 });
        }

        public static bool MinLength(XmlValidatingEventArgs eventArgs, int minLength, bool allowBlanks, bool showDialog, ValidationMessage invalidMessage,
                                     ValidationMessage blankMessage)
        {
            if (eventArgs.Operation == XmlOperation.None
                 || eventArgs.Operation == XmlOperation.Delete)
                return true;

            var requestedValue = eventArgs.Site.Value;

            var isBlankEntry = string.IsNullOrEmpty(requestedValue);
            // This is computed for every value but only used for non-blank ones, so an empty value
            // never gets the too-short message.
            var meetsMinLength = requestedValue.Length >= minLength;

            // With a minLength of 3, "ab" fails here, "abc" passes, and "" moves on to the blank
            // check below.
            if (!isBlankEntry && !meetsMinLength)
            {
                HandleValidationFailure(eventArgs, invalidMessage, showDialog);
                return false;
            }

            // Blankness is checked on its own so that allowBlanks can admit an empty value even
            // when minLength is above zero.
            if (isBlankEntry && !allowBlanks)
            {
                HandleValidationFailure(eventArgs, blankMessage, showDialog);
                return false;
            }

            return true;
        }


        // ---- IS EMAIL
        public static bool IsEmail(XmlValidatingEventArgs eventArgs)
        {
            // Blanks are refused and no dialog is shown.
            return IsEmail(eventArgs, false, false);
        }

        public static bool IsEmail(XmlValidatingEventArgs eventArgs, bool allowBlanks, bool showDialog)
        {
            return IsEmail(eventArgs, allowBlanks, showDialog,
                           new ValidationMessage
                               {
                                   Caption = "Invalid Entry",
                                   Message = "Invalid email address entered.",
                                   MessageDetails = "This field allows valid email addresses only."
                               },
                           new ValidationMessage
                               {
                                   Caption = "Blank Entry",
                                   Message = "Cannot be blank.",
                                   MessageDetails = "This field allows valid email addresses only."
                               });
        }

        public static bool IsEmail(XmlValidatingEventArgs eventArgs, bool allowBlanks, bool showDialog, ValidationMessage invalidMessage,
                                   ValidationMessage blankMessage)
        {
            if (eventArgs.Operation == XmlOperation.None
                 || eventArgs.Operation == XmlOperation.Delete)
                return true;

            var requestedValue = eventArgs.Site.Value;

            var isBlankEntry = string.IsNullOrEmpty(requestedValue);
            var meetsEmail = !isBlankEntry && Regex.IsMatch(requestedValue,
                                                            @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$");

            // The invalid message is for non-blank values only; empty values go to the allowBlanks
            // check.
            if (!isBlankEntry && !meetsEmail)
            {
                HandleValidationFailure(eventArgs, invalidMessage, showDialog);
                return false;
            }

            if (isBlankEntry && !allowBlanks)
            {
                HandleValidationFailure(eventArgs, blankMessage, showDialog);
                return false;
            }

            return true;
        }


        // ---- IS OF TYPE
        public static bool IsOfType(XmlValidatingEventArgs eventArgs, ValidatedTypes type)
        {
            return IsOfType(eventArgs, type, false, false);
        }

        public static bool IsOfType(XmlValidatingEventArgs eventArgs, ValidatedTypes type, bool allowBlanks, bool showDialog)
        {
            // Adding the enum to a string gives its name, so Integer yields "The value must be a
            // valid Integer".
            return IsOfType(eventArgs, type, allowBlanks, showDialog,
                            new ValidationMessage
                                {
                                    Caption = "Invalid Entry",
                                    Message = "The value must be a valid " + type,
                                    MessageDetails = "This field must contain a valid " + type + "."
                                },
                            new ValidationMessage
                                {
                                    Caption = "Blank Entry",
                                    Message = "Cannot be blank.",
                                    MessageDetails = "This field must contain a valid " + type + "."
                                });
        }

        public static bool IsOfType(XmlValidatingEventArgs eventArgs, ValidatedTypes type, bool allowBlanks, bool showDialog,
                                    ValidationMessage invalidMessage, ValidationMessage blankMessage)
        {
            if (eventArgs.Operation == XmlOperation.None
                 || eventArgs.Operation == XmlOperation.Delete)
                return true;

            var requestedValue = eventArgs.Site.Value;
            var isBlankEntry = string.IsNullOrEmpty(requestedValue);

            // This starts false, so a type value outside the four cases makes every non-blank
            // entry fail.
            var isTypeOk = false;

            switch (type)
            {
                case ValidatedTypes.Integer:
                    int integer;
                    // A sign and surrounding spaces are accepted, so "-42" passes, while "12.5"
                    // fails and "3000000000" fails because it overflows int.
                    isTypeOk = int.TryParse(requestedValue, out integer);
                    break;
                case ValidatedTypes.Double:
                    double doub;
                    // This parses with the current culture's number format, so which decimal and
                    // group separators are accepted depends on that culture.
                    isTypeOk = double.TryParse(requestedValue, out doub);
                    break;
                case ValidatedTypes.Boolean:
                    bool boolean;
                    // Only "true" or "false" are accepted, in any letter case and with surrounding
                    // spaces; "1" or "yes" fail.
                    isTypeOk = bool.TryParse(requestedValue, out boolean);
                    break;
                case ValidatedTypes.DateTime:
                    DateTime dateTime;
                    // This parses with the current culture, so a value such as "03/04/2020" is
                    // accepted but read differently across cultures.
                    isTypeOk = DateTime.TryParse(requestedValue, out dateTime);
                    break;
            }

            // Parsing an empty value fails, but isBlankEntry keeps it out of this branch so that
            // only the blank rule applies to it.
            if (!isBlankEntry && !isTypeOk)
            {
                HandleValidationFailure(eventArgs, invalidMessage, showDialog);
                return false;
            }

            if (isBlankEntry && !allowBlanks)
            {
                HandleValidationFailure(eventArgs, blankMessage, showDialog);
                return false;
            }

            return true;
        }


        // ---- HELPERS
        private static void HandleValidationFailure(XmlValidatingEventArgs eventArgs, ValidationMessage message, bool showDialog)
        {
            // The outer if covers only the nested if, so the warning box is skipped for an Insert
            // while ReportError below still runs for every operation.
            if (eventArgs.Operation != XmlOperation.Insert)
                if (showDialog)
                {
                    ShowValidationWarning(message);
                }
            ReportError(eventArgs, message);
        }

        private static void ShowValidationWarning(ValidationMessage message)
        {
            // MessageDetails is the body and Caption the title; the box is modal and waits for OK.
            MessageBox.Show(message.MessageDetails, message.Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private static void ReportError(XmlValidatingEventArgs eventArgs, ValidationMessage message)
        {
            // The error is attached to the node being validated, with Message as its short text
            // and MessageDetails as its detailed text.
            eventArgs.ReportError(eventArgs.Site, false, message.Message, message.MessageDetails);
        }
    }
}
