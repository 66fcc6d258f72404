/*
 * Creates a phonecall activity that carries a text message for a record, then changes its state.
 * Execute checks Message, retrieves the record with all columns and replaces slugs in Message. It
 * picks the first non-null phone field in a fixed order, strips that number to digits and plus
 * signs, creates the phonecall owned by the record's owner and sends a SetStateRequest. It returns
 * false, without creating anything, when the record has no usable phone number.
 */
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class SendSMS : BaseAction
    {
        #region Constructors

        public SendSMS()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Holds the text as configured. Execute overwrites it with the slug-replaced text.
        /// </summary>
        [DataMember]
        public string Message { get; set; }

        #endregion Properties

        #region Methods

        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);

            //validate the parameters are not null/empty
            var message = Message;

            // Validation uses the text before slug replacement, so a message that becomes blank
            // after replacement still passes.
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentNullException("Message", "ArgumentCannotBeNull");

            try
            {
                var currentEntity = service.Retrieve(regarding.LogicalName, regarding.Id, new ColumnSet(true));

                // A copy of the owner reference. A record without ownerid fails here with a
                // NullReferenceException, which the catch then wraps.
                var ownerId = new EntityReference(
                    currentEntity.GetAttributeValue<EntityReference>("ownerid").LogicalName,
                    currentEntity.GetAttributeValue<EntityReference>("ownerid").Id);

                // Because the property is overwritten, a second Execute on the same instance
                // starts from the replaced text. The local variable is refreshed right after so
                // the subject uses the new text.
                Message = SlugsHelper.ReplaceSlugs(currentEntity, Message, service);

                message = Message;

                // Fallback order is mobilephone, telephone2, telephone3, telephone1. Only null
                // moves to the next field, so an empty string in mobilephone stops the search and
                // then ends in the false return.
                var phone = currentEntity.GetAttributeValue<string>("mobilephone");
                
                if (phone == null)
                {
                    phone = currentEntity.GetAttributeValue<string>("telephone2");
                }
                if (phone == null)
                {
                    phone = currentEntity.GetAttributeValue<string>("telephone3");
                }
                if (phone == null)
                {
                    phone = currentEntity.GetAttributeValue<string>("telephone1");
                }
                var cleanPhone = "";
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    // Keeps only digits and '+'. For example, "+1 (555) 010-2030" becomes
                    // "+15550102030".
                    cleanPhone = Regex.Replace(phone, "[^0-9+]", "");
                }
                else
                {
                    // False means no number was found. The record was retrieved, but nothing was
                    // created.
                    return false;
                }

                var sms = new Entity();
                sms.LogicalName = "phonecall";
                sms.Attributes["regardingobjectid"] = regarding;
                sms.Attributes["subject"] = message;
                sms.Attributes["phonenumber"] = cleanPhone;
                sms.Attributes["ownerid"] = ownerId;

                var smsId = service.Create(sms);

                // Sets the new phonecall to state 1 and status 2 straight after creation. If this
                // call fails, the created phonecall remains and the exception is wrapped.
                var smsUpdate = new SetStateRequest
                {
                    EntityMoniker = new EntityReference("phonecall", smsId),
                    State = new OptionSetValue(1),
                    Status = new OptionSetValue(2)
                };

                service.Execute(smsUpdate);

                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = "";
                // When HResult has exactly this value, the sandbox text is put in front of the
                // wrapped exception's message. Otherwise the prefix is empty.
                if(ex.HResult == -2146233087)
                {
                    errorMessage = "This plugin will not work in the sandbox without Krypton";
                }

                throw new InvalidOperationException(string.Format("{0} {1}", errorMessage, ex));
            }
        }

        #endregion Methods
    }
}
