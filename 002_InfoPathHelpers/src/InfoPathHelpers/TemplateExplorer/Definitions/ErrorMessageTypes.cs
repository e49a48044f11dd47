/*
 * Enumerations used by the definition classes: how a value is given, what happens after submit,
 * and the kind of an ErrorMessage.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public enum ValueTypes
    {
        Text,
        Field
    }

    public enum AfterSubmitActions
    {
        DoNothing,
        CloseTheForm,
        OpenNewForm
    }

    public enum ErrorMessageTypes
    {
        general,
        dialog,
        none,
        modeless,
        message,
        mouseover,
        statusbar
    }
}
