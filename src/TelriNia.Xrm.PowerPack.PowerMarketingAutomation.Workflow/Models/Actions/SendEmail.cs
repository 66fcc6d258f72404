/*
 * Creates an email activity about a record and sends it through the organization service. Execute
 * checks Subject, Body and TrackEmail, then retrieves the regarding record. It rewrites Body with
 * SlugsHelper.ReplaceSlugs, builds the to and from activity parties, creates the email and issues
 * a SendEmailRequest for the new id. A record owned by a team gets no email; only Message is set.
 */
using TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Helpers;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Workflow.Models.Actions
{
    [DataContract]
    public class SendEmail : BaseAction
    {

        #region Constructors

        public SendEmail()
        {
        }

        #endregion Constructors

        #region Properties

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public bool? TrackEmail { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns true when the send request yields a response, and also true when the email is
        /// skipped for a team owner. Validation failures throw ArgumentNullException before any
        /// service call is made.
        /// </summary>
        public override bool Execute(IOrganizationService service, EntityReference regarding)
        {
            Common.ThrowIfEntityReferenceIsNull(regarding);

            //validate the parameters are not null/empty
            if (string.IsNullOrWhiteSpace(Subject))
                throw new ArgumentNullException("parameter", "ArgumentCannotBeNull");

            if (string.IsNullOrWhiteSpace(Body))
                throw new ArgumentNullException("parameter", "ArgumentCannotBeNull");

            // TrackEmail must hold a value, but false is accepted and only leaves the tracking
            // flag off.
            if (!TrackEmail.HasValue)
                throw new ArgumentNullException("parameter", "ArgumentCannotBeNull");

            try
            {

                // Retrieves every column, because the record supplies both ownerid and the data
                // that ReplaceSlugs works on.
                var currentEntity = service.Retrieve(regarding.LogicalName, regarding.Id, new ColumnSet(true));

                var ownerId = currentEntity.GetAttributeValue<EntityReference>("ownerid");

                // This overwrites the Body property itself, so a second Execute on the same
                // instance starts from the already-replaced text.
                Body = SlugsHelper.ReplaceSlugs(currentEntity, Body, service);

                var toPartyList = new Entity("activityparty");
                // The team check runs after the retrieve and slug replacement. A team owner ends
                // the action with true and a Message, and nothing is created.
                if (ownerId.LogicalName == "team")
                {
                    Message = "You cannot send e-mail to a team";
                    return true;
                }
                toPartyList.Attributes["partyid"] = regarding;

                var to = new EntityCollection();
                to.Entities.Add(toPartyList);

                // The sender party is the record's owner, and the recipient party is the regarding
                // record itself.
                var fromPartyList = new Entity("activityparty");
                fromPartyList.Attributes["partyid"] = ownerId;

                var from = new EntityCollection();
                from.Entities.Add(fromPartyList);

                var email = new Entity("email");
                email.Attributes["to"] = to;
                email.Attributes["from"] = from;
                email.Attributes["subject"] = Subject;
                email.Attributes["description"] = Body;
                email.Attributes["directioncode"] = true;
                email.Attributes["regardingobjectid"] = regarding;
                email.Attributes["ownerid"] = ownerId;

                if (TrackEmail == true)
                    email.Attributes["pops_campaignemailsent"] = true;

                var createdEmail = service.Create(email);

                //Send the email
                var request = new SendEmailRequest
                {
                    EmailId = createdEmail,
                    IssueSend = true
                };

                // IssueSend set to true asks the server to dispatch the email, not just record it
                // as sent.
                var response = (SendEmailResponse)service.Execute(request);

                return response != null;
            }
            catch (Exception ex)
            {
                // Any failure inside the try, from Retrieve, Create or Execute alike, is rethrown
                // as InvalidOperationException. Its message is the original exception's full text,
                // stack trace included.
                throw new InvalidOperationException(string.Format("{0}", ex));
            }
        }

        #endregion Methods
    }
}
