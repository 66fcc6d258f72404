/*
 * Creates a task activity linked to a regarding record. It checks the reference and subject, then
 * loads the record to copy its owner and to fill placeholders in the description through
 * SlugsHelper. It maps the priority text to an option value and creates the task. Failures after
 * the subject check are rethrown as InvalidOperationException.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class CreateNewTask : BaseAction
    {
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Priority { get; set; }


        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);
            // Validation runs before the try block, so these ArgumentNullExceptions reach the
            // caller unwrapped.
            string subject = Subject;
            if (string.IsNullOrWhiteSpace(subject))
                throw new ArgumentNullException("Error: ", "Subject undefined!");

            try
            {

                // All columns are loaded because the whole entity is handed to ReplaceSlugs along
                // with the owner lookup.
                var regardingEntity = service.Retrieve(regarding.LogicalName, regarding.Id, new ColumnSet(true));
                // If the record has no ownerid value, GetAttributeValue returns null and this line
                // throws, which the catch below wraps.
                var ownerId = new EntityReference(regardingEntity.GetAttributeValue<EntityReference>("ownerid").LogicalName, regardingEntity.GetAttributeValue<EntityReference>("ownerid").Id);

                // The substituted text is written back to the Description property, so the
                // instance keeps it after the call.
                Description = SlugsHelper.ReplaceSlugs(regardingEntity, Description, service);

                Entity task = new Entity("task");
                task.Attributes["subject"] = subject;
                if (!string.IsNullOrWhiteSpace(Description))
                    task.Attributes["description"] = Description;
                task.Attributes["regardingobjectid"] = regarding;
                task.Attributes["ownerid"] = ownerId;
                // The text-to-number mapping is case-sensitive. "High" gives 2, "Normal" gives 1,
                // and "high", null or any other value gives 0.
                var prio = new OptionSetValue {Value = ConvertPriorityStringToInt(Priority)};
                task.Attributes["prioritycode"] = prio;

                service.Create(task);
                return true;
            }
            catch (Exception ex)
            {
                // The message embeds ex.ToString(), so the inner type, message and stack trace end
                // up in the text.
                throw new InvalidOperationException(string.Format("ERROR: {0}", ex));
            }
        }

        private int ConvertPriorityStringToInt(string prioritystring)
        {
            switch (prioritystring)
            {
                case "High":
                {
                        return 2;
                    }
                case "Normal":
                {
                        return 1;
                    }
            }
            return 0;
        }
    }
}
