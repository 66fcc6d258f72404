/*
 * Emails the owner of a regarding record when that owner is not a user. It checks the inputs,
 * loads the record and fills Body placeholders through SlugsHelper. It then builds an outgoing
 * email with the owner as both to and bcc party, creates it, and sends it with SendEmailRequest.
 * For a user owner it only sets Message and returns true.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class NotifyOwningUserOrTeam : BaseAction
    {
        [DataMember]
        public string Subject { get; set; }
        [DataMember]
        public string Body { get; set; }
        [DataMember]
        public bool TrackEmail { get; set; }


        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);
            if (string.IsNullOrWhiteSpace(Subject))
                throw
                    new ArgumentNullException("Error: ", "Subject undefined!");
            if (string.IsNullOrWhiteSpace(Body))
                throw
                    new ArgumentNullException("Error: ", "Body undefined!");

            // Copied before the try block so the flag is fixed for the rest of the call.
            bool track = TrackEmail;


            try
            {
                // A null ownerid makes the LogicalName check below throw, and the catch wraps that
                // error.
                var result = service.Retrieve(regarding.LogicalName, regarding.Id, new ColumnSet(true));
                var ownedBy = result.GetAttributeValue<EntityReference>("ownerid");
                // Body is overwritten before the owner check, so the substituted text stays even
                // on the early-return path.
                Body = SlugsHelper.ReplaceSlugs(result, Body, service);

                var toParty = new Entity("activityparty");
                if (ownedBy.LogicalName == "systemuser")
                {
                    // This path returns true without creating or sending any email; callers can
                    // only tell from Message.
                    Message = "Can not send notification when owner is user.";
                    return true;
                }

                // The same owner reference goes into two separate activityparty entities, one for
                // "to" and one for "bcc".
                toParty["partyid"] = ownedBy;
                var to = new EntityCollection();
                to.Entities.Add(toParty);

                var bccParty = new Entity("activityparty");
                bccParty["partyid"] = ownedBy;

                var bcc = new EntityCollection();
                bcc.Entities.Add(bccParty);

                Entity email = new Entity("email");
                email["to"] = to;
                email["bcc"] = bcc;
                email["subject"] = Subject;
                email["description"] = Body;
                // true marks the email as outgoing.
                email["directioncode"] = true;
                email["regardingobjectid"] = regarding;
                email["ownerid"] = ownedBy;

                if (track)
                    email["notifiedwhendelivered"] = true;


                var emailGuid = service.Create(email);

                var emailSend = new SendEmailRequest();
                emailSend.EmailId = emailGuid;
                // IssueSend true makes the server actually send the created email rather than only
                // mark it as sent.
                emailSend.IssueSend = true;

                var response = (SendEmailResponse) service.Execute(emailSend);
                // Success means the cast response is non-null; a failed send throws instead and is
                // wrapped below.
                return response != null;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format("ERROR: {0}", ex));
            }
        }

        /// <summary>
        /// Reads only the internalemailaddress column of the given systemuser, giving null when the
        /// field is empty.
        /// </summary>
        private static string GetOwnedByEmail(EntityReference owned_by, IOrganizationService service)
        {
            var result = service.Retrieve("systemuser", owned_by.Id, new ColumnSet(new string[] {"internalemailaddress"}));
            var email = result.GetAttributeValue<string>("internalemailaddress");
            return email;
        }
    }
}
