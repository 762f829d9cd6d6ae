/*
 * Plain data holder for one workflow template: its name, description and two IDs.
 */
using System;

namespace SharePoint.Interfaces
{
    public class WorkflowTemplate
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid TemplateId { get; set; }
        public Guid BaseId { get; set; }
    }
}
