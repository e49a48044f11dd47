/*
 * Plain settings for an email adapter. To, CC, BCC, Subject and AttachmentFileName each use
 * ValueDefinition, so each holds either text or a field, as its ValueType marks.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public class EmailAdapterDefinition
    {
        public string Name { get; set; }
        public bool SubmitAllowed { get; set; }
        public ValueDefinition To { get; set; }
        public ValueDefinition CC { get; set; }
        public ValueDefinition BCC { get; set; }
        public ValueDefinition Subject { get; set; }
        public string Intro { get; set; } 
        public ValueDefinition AttachmentFileName { get; set; } 
    }
}
