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

        [DataMember]
        public DateTime ExpiresOn { get; set; }

        [DataMember]
        public List<FileAttachment> FileAttachments { get; set; }

        #endregion Properties
    }

    public class FileAttachment
    {
        public Guid pops_DocumentGUID { get; set; }
        public string pops_name { get; set; }
        public int pops_openedcount { get; set; }
    }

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

        public bool pops_notifyme
        {
            get { return notifyme; }
            set { notifyme = value; }
        }
        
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
                    if (value == "Blue" || value == "Green" || value == "Purple" )
                    headercolor = value;
                } }
        }

        public List<FileAttachment> pops_pops_powersharebundle_pops_powershareatta
        {
            get { return attachments; }
            set { if (value != null)
                {
                    attachments = value;
                } }
        }
    }

    public class Customer
    {
        public Guid Id;
        public string LogicalName;
    }
}
