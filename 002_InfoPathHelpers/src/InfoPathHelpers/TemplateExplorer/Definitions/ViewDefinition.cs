/*
 * A view's name, caption and main-pane transform.
 */
namespace InfoPathHelpers.TemplateExplorer.Definitions
{
    public class ViewDefinition
    {
        public string Name { get; set; }
        public string Caption { get; set; }
        public string MainPaneTransform { get; set; }
    } 
}
