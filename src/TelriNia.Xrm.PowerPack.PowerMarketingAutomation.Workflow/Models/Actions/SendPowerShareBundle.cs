/*
 * Creates a pops_powersharebundle record for a lead or contact, with its attachment records, in
 * one Create call. SendPowerShareBundle holds the serialized settings. Execute copies them into a
 * PowerShareBundle, whose setters drop blank strings, reject unknown header colors and fix the
 * customer type. It then copies those values onto an Entity. FileAttachment items become
 * pops_powershareattachment entities, which are attached through the
 * pops_pops_powersharebundle_pops_powershareatta relationship so they are created together with
 * the bundle.
 */
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class SendPowerShareBundle : BaseAction
    {
        #region Constructors

        public SendPowerShareBundle()
        {
        }

        #endregion Constructors

        #region Properties

        [DataMember]
	    public string BundleName { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string SubTitle { get; set; }

        [DataMember]
        public string StickyNote { get; set; }

        [DataMember]
        public string FootNote { get; set; }

        [DataMember]
        public string EmailText { get; set; }

        [DataMember]
        public string BundleLinkText { get; set; }

        [DataMember]
        public string EmailSubject { get; set; }

        [DataMember]
        public bool NotifyMe { get; set; }

        [DataMember]
        public string HeaderColor { get; set; }

        /// <summary>
        /// Written unchanged as pops_scheduledend. If it was never set, it is DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime ExpiresOn { get; set; }

        /// <summary>
        /// A null list is ignored by the PowerShareBundle setter, which leaves the bundle's empty
        /// list and so creates no attachments.
        /// </summary>
        [DataMember]
        public List<FileAttachment> FileAttachments { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Only BundleName is required. Every other text may be blank, and then it is sent as the
        /// empty string held by PowerShareBundle.
        /// </summary>
        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);

            //validate the parameters are not null/empty
            if (string.IsNullOrWhiteSpace(BundleName))
                throw new ArgumentNullException("BundleName", "ArgumentCannotBeNull");

            try
            {
                // Filters the raw values through the PowerShareBundle setters. For example, a
                // Title of "   " leaves pops_cloudtitle as "", and a HeaderColor of "Red" leaves
                // pops_headercolor as "".
                var bundle = new PowerShareBundle
                {
                    pops_name = BundleName,
                    pops_cloudtitle = Title,
                    pops_cloudsubtitle = SubTitle,
                    pops_cloudstickynote = StickyNote,
                    pops_cloudfootnote = FootNote,
                    pops_emailbody = EmailText,
                    pops_linktext = BundleLinkText,
                    pops_subject = EmailSubject,
                    pops_notifyme = NotifyMe,
                    pops_headercolor = HeaderColor,
                    pops_pops_powersharebundle_pops_powershareatta = FileAttachments
                };
                // Only the logical name "lead" counts as a lead. Any other type, such as account,
                // is stored as a contact reference with the same Id.
                if (regarding.LogicalName == "lead")
                    bundle.pops_LeadId = new Customer { Id = regarding.Id };
                else
                    bundle.pops_ContactId = new Customer { Id = regarding.Id };

                // A plain Entity is built from the filtered values, not from the raw properties,
                // so the setter rules decide what is written.
                var entity = new Entity("pops_powersharebundle");
                entity.Attributes["pops_name"] = bundle.pops_name;
                entity.Attributes["pops_cloudtitle"] = bundle.pops_cloudtitle;
                entity.Attributes["pops_cloudsubtitle"] = bundle.pops_cloudsubtitle;
                entity.Attributes["pops_cloudstickynote"] = bundle.pops_cloudstickynote;
                entity.Attributes["pops_cloudfootnote"] = bundle.pops_cloudfootnote;
                entity.Attributes["pops_emailbody"] = bundle.pops_emailbody;
                entity.Attributes["pops_linktext"] = bundle.pops_linktext;
                entity.Attributes["pops_subject"] = bundle.pops_subject;
                entity.Attributes["pops_notifyme"] = bundle.pops_notifyme;
                entity.Attributes["pops_headercolor"] = bundle.pops_headercolor;
                // The bundle's start is always the current UTC time when the action runs, whatever
                // the schedule properties of PowerShareBundle hold.
                entity.Attributes["pops_scheduledstart"] = DateTime.UtcNow;
                entity.Attributes["pops_scheduledend"] = ExpiresOn;
                // LogicalName is non-null only on the Customer whose setter ran, so exactly one of
                // pops_contactid and pops_leadid is written.
                if (bundle.pops_ContactId.LogicalName != null)
                    entity.Attributes["pops_contactid"] = new EntityReference(bundle.pops_ContactId.LogicalName, bundle.pops_ContactId.Id);
                if (bundle.pops_LeadId.LogicalName != null)
                    entity.Attributes["pops_leadid"] = new EntityReference(bundle.pops_LeadId.LogicalName, bundle.pops_LeadId.Id);

                var attachments = new EntityCollection();
                // Never null, because the setter keeps the default empty list when given null.
                foreach (var fileAttachment in bundle.pops_pops_powersharebundle_pops_powershareatta)
                {
                    var attachment = new Entity("pops_powershareattachment");
                    attachment.Attributes["pops_name"] = fileAttachment.pops_name;
                    // Stored as the Guid's string form, for example
                    // "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
                    attachment.Attributes["pops_documentguid"] = fileAttachment.pops_DocumentGUID.ToString();
                    attachment.Attributes["pops_openedcount"] = fileAttachment.pops_openedcount;
                    attachments.Entities.Add(attachment);
                }
                // The relationship is added only when there are attachments. Create then makes the
                // bundle and its attachments together and links them in one request.
                if (attachments.Entities.Count > 0)
                    entity.RelatedEntities.Add(new Relationship("pops_pops_powersharebundle_pops_powershareatta"), attachments);

                service.Create(entity);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as InvalidOperationException carrying the original
                // exception's full text.
                throw new InvalidOperationException(string.Format("{0}", ex));
            }
        }

        #endregion Methods
    }

    /// <summary>
    /// One attachment entry. The property names match the pops_powershareattachment fields that
    /// Execute writes.
    /// </summary>
    public class FileAttachment
    {
        public Guid pops_DocumentGUID { get; set; }
        public string pops_name { get; set; }
        public int pops_openedcount { get; set; }
    }

    /// <summary>
    /// An in-memory model whose setters act as filters. Blank strings never replace a value, so
    /// every string field starts and stays at "" until a non-blank value arrives.
    /// </summary>
    public class PowerShareBundle
    {
        string cloudfootnote = "";
        string cloudstickynote = "";
        string cloudsubtitle = "";
        string cloudtitle = "";
        string emailbody = "";
        string linktext = "";
        string subject = "";
        string name = "";
        bool notifyme = false;
        string scheduledstart = "";
        string scheduledend = "";
        Customer contactid = new Customer();
        Customer leadid = new Customer();
        string headercolor = "";
        List<FileAttachment> attachments = new List<FileAttachment>();

        public string pops_cloudfootnote
        {
            get { return cloudfootnote; }
            // Setting null, "" or whitespace leaves the previous value, so a value cannot be
            // cleared back to "" once set.
            set { if (!string.IsNullOrWhiteSpace(value)) cloudfootnote = value; }
        }

        public string pops_cloudstickynote
        {
            get { return cloudstickynote; }
            set { if (!string.IsNullOrWhiteSpace(value)) cloudstickynote = value; }
        }

        public string pops_cloudsubtitle
        {
            get { return cloudsubtitle; }
            set { if (!string.IsNullOrWhiteSpace(value)) cloudsubtitle = value; }
        }

        public string pops_cloudtitle
        {
            get { return cloudtitle; }
            set { if (!string.IsNullOrWhiteSpace(value)) cloudtitle = value; }
        }

        public string pops_emailbody
        {
            get { return emailbody; }
            set { if (!string.IsNullOrWhiteSpace(value)) emailbody = value; }
        }        

        public string pops_linktext
        {
            get { return linktext; }
            set { if (!string.IsNullOrWhiteSpace(value)) { linktext = value; } }
        }

        public string pops_subject
        {
            get { return subject; }
            set { if (!string.IsNullOrWhiteSpace(value)) subject = value; }
        }

        public string pops_name
        {
            get { return name; }
            set { if (!string.IsNullOrWhiteSpace(value)) name = value; }
        }

        /// <summary>
        /// This is the only flag. It takes any value, including false.
        /// </summary>
        public bool pops_notifyme
        {
            get { return notifyme; }
            set { notifyme = value; }
        }
        
        /// <summary>
        /// Both schedule strings accept any value, even null. Execute sets the schedule fields on
        /// the entity directly instead.
        /// </summary>
        public string pops_scheduledstart
        {
            get { return scheduledstart; }
            set { scheduledstart = value; }
        }

        public string pops_scheduledend
        {
            get { return scheduledend; }
            set { scheduledend = value; }
        }

        /// <summary>
        /// The setter copies only the Id into the existing Customer instance and forces LogicalName
        /// to "contact". The caller's LogicalName is ignored, and a null value leaves the contact
        /// unset.
        /// </summary>
        public Customer pops_ContactId
        {
            get { return contactid; }
            set
            {
                if (value != null)
                {
                    contactid.Id = value.Id;
                    contactid.LogicalName = "contact";
                }
            }
        }

        public Customer pops_LeadId
        {
            get { return leadid; }
            set
            {
                // Same copy rule as pops_ContactId, with LogicalName forced to "lead".
                if (value != null)
                {
                    leadid.Id = value.Id;
                    leadid.LogicalName = "lead";
                }
            }
        }

        public string pops_headercolor
        {
            get { return headercolor; }
            set { if (!string.IsNullOrWhiteSpace(value))
                {
                    // The comparison is case-sensitive: "blue" is rejected and the color stays ""
                    // or its earlier accepted value.
                    if (value == "Blue" || value == "Green" || value == "Purple" )
                    headercolor = value;
                } }
        }

        public List<FileAttachment> pops_pops_powersharebundle_pops_powershareatta
        {
            get { return attachments; }
            // The list reference itself is kept, so later changes to the caller's list show up
            // here.
            set { if (value != null)
                {
                    attachments = value;
                } }
        }
    }

    /// <summary>
    /// A fields-only pair of Id and LogicalName. Execute turns it into an EntityReference only when
    /// LogicalName is set.
    /// </summary>
    public class Customer
    {
        public Guid Id;
        public string LogicalName;
    }
}
