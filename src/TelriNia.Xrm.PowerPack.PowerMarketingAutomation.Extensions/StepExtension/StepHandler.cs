/*
 * Runs one command per call against campaign data in Dynamics CRM. Execute reads a text prefix
 * from strParams and hands the rest of the string to helpers that query or change campaign,
 * campaignactivity, activityparty and marketing-list records through IOrganizationService. The
 * helpers leave their results in private fields, and Execute returns ToJSONString(), so the caller
 * reads those fields back through the DataMember getters. The helpers depend on each other through
 * those fields: GetStepNames must run before _firstStep is read, and _stepList must exist before
 * GetStepListInfo appends to it. Errors are caught once in Execute and reported through
 * ErrorMessage and ErrorType instead of being thrown.
 */
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.StepExtension
{
    /// <summary>
    /// A new instance starts with Success false and empty error text, so a command that throws or
    /// matches no prefix still returns a well-formed result.
    /// </summary>
    [DataContract]
    public class StepHandler : POExtension
    {
        /// <summary>
        /// Id of the campaign's first step, filled by GetStepNames. Guid.Empty means the campaign
        /// has no first step; the "design" command refuses to run in that case.
        /// </summary>
        private Guid _firstStep = Guid.Empty;
        private string _firstStepName;
        /// <summary>
        /// Filled only by the "list" command; it stays null for every other command.
        /// </summary>
        private List<Step> _stepList;
        /// <summary>
        /// Id of the step that CreateOrUpdateStep last created or updated, exposed as Id.
        /// </summary>
        private Guid _campaignStepGuid = Guid.Empty;
        private string _BitlyUrl;
        /// <summary>
        /// Object type codes filled only by "getentity"; they stay 0 after any other command.
        /// </summary>
        private int _campaignOTC = 0;
        private int _campaignStepOTC = 0;
        private int _campaignAutomationOTC = 0;
        /// <summary>
        /// Per-step counts keyed by step id, filled only by "report".
        /// </summary>
        private Dictionary<Guid, StepReport> _report;

        public StepHandler()
        { }

        /// <summary>
        /// Every DataMember setter in this class is empty, so a value written during
        /// deserialization is dropped. Only the private fields, set by Execute and its helpers,
        /// decide what the getters return.
        /// </summary>
        [DataMember]
        public Guid FirstStep
        {
            get
            { return _firstStep; }
            set
            { }
        }

        [DataMember]
        public string FirstStepName
        {
            get
            { return _firstStepName; }
            set
            { }
        }
        [DataMember]
        public List<Step> StepList
        {
            get
            { return _stepList; }
            set
            { }
        }

        /// <summary>
        /// Nullable in its signature, but it always returns a value, because the backing field is a
        /// plain Guid. Guid.Empty means no step was created or updated.
        /// </summary>
        [DataMember]
        public Guid? Id
        {
            get { return _campaignStepGuid; }
            set
            { }
        }
        [DataMember]
        public string BitlyUrl
        {
            get { return _BitlyUrl; }
            set
            { }
        }

        [DataMember]
        public bool Success {
            get { return _success; }
            set
            { }
        }

        [DataMember]
        public string ErrorMessage {
            get { return _errorMessage; }
            set
            { }
        }
        [DataMember]
        public string ErrorType {
            get { return _errorType; }
            set
            { }
        }

        [DataMember]
        public string CampaignName
        {
            get { return _campaignName; }
            set
            { }
        }

        [DataMember]
        public int CampaignOTC { get { return _campaignOTC; } set { } }

        [DataMember]
        public int CampaignStepOTC { get { return _campaignStepOTC; } set { } }

        [DataMember]
        public int CampaignAutomationOTC { get { return _campaignAutomationOTC; } set { } }

        [DataMember]
        public Dictionary<Guid, StepReport> Report { get { return _report; } set { } }

        /// <summary>
        /// Results shared with the helpers: UpdateSteps and GetStepMemberCount append to
        /// _errorMessage, and AddStepToItem(Guid, Guid, IOrganizationService) sets _success.
        /// </summary>
        private bool _success = false;
        private string _errorMessage = "";
        private string _errorType = "";
        private string _campaignName = "";

        /// <summary>
        /// Picks the branch by the start of strParams and treats the characters after a fixed
        /// offset as that command's payload. A prefix that matches no branch does nothing and
        /// returns Success false with no error text.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            var tracer = (ITracingService)pvdr.GetService(typeof(ITracingService));

            // "list", "getentity" and "delstepcount" skip the ConfirmRegistration check that every
            // other branch runs first.
            try {
                var regInfo = new Registration.ConfigEntityInfo() {
                    EntityName = Constants.LicenseSetting.EntityName,
                    NameField = Constants.LicenseSetting.NameField,
                    ValueField = Constants.LicenseSetting.ValueField,
                    NameFieldValue = Constants.LicenseSetting.NameFieldValue
                };

                if (strParams.StartsWith("list"))
                {
                    // Skips the four-letter prefix and one more character, so the rest must be a
                    // bare campaign Guid. Any other text makes the Guid constructor throw, and
                    // that ends in the generic catch as "Unknown".
                    var id = strParams.Substring(5);
                    var campaignId = new Guid(id);

                    _stepList = new List<Step>();
                    
                    // GetStepNames fills FirstStep, FirstStepName and CampaignName.
                    // GetStepListInfo then adds one Step for each campaignactivity of the
                    // campaign.
                    GetStepNames(campaignId, svc);
                    GetStepListInfo(campaignId, svc);
                  
                    _success = true;
                }
                else if (strParams.StartsWith("addcamp"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    // The payload has three '|'-separated parts: the campaign Guid, a JSON array
                    // of campaignactivity ids to delete, and either the literal text "null" or the
                    // Guid of the step to set as the campaign's first step.
                    var actionString = strParams.Substring(7);
                    var actionStringArray = actionString.Split('|');

                    Guid serverGuid = ConvertToGuid(actionStringArray[0]);
                    List<Guid> deleteItems = ConvertJsonToGuidList(actionStringArray[1]);


                    // Deletes run before the first step is set. If a delete fails, the first step
                    // is left unchanged, but any records already deleted stay deleted.
                    DeleteAdItem(svc, deleteItems);
                    if (actionStringArray[2] != "null")
                    {
                        Guid truestep = ConvertToGuid(actionStringArray[2]);
                        AddStepToItem(serverGuid, truestep, svc);
                    }
                    _success = true;
                }
                else if (strParams.StartsWith("addbulk"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    var actionString = strParams.Substring(11);
                    var stepList = ConvertJsonToStepList(actionString);
                    // When the batch reports a fault, _success stays false. The fault texts are
                    // still in ErrorMessage, while ErrorType stays empty.
                    var success = UpdateSteps(svc, stepList);
                    if (success)
                    {
                        _success = true;
                    }
                }
                else if (strParams.StartsWith("add"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    // Everything from offset 15 on is read as one JSON Step. CreateOrUpdateStep
                    // creates the step or updates it, depending on whether the JSON carries an Id.
                    var stepString = strParams.Substring(15);
                    var stepObj = ConvertJsonToStep(stepString);
                    CreateOrUpdateStep(pvdr, svc, stepObj);
                    _success = true;
                }
                else if (strParams.StartsWith("setstep"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    var stepString = strParams.Substring(16);
                    var stepObj = ConvertJsonToStep(stepString);
                    // Success is not set here; AddStepToItem sets _success itself once the
                    // campaign update succeeds.
                    AddStepToItem(stepObj.Campaign.Value, stepObj.Id.Value, svc);
                }
                else if (strParams.StartsWith("makebitly"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    // The remaining text is passed through as the URL to shorten. BitlyUrl is an
                    // empty string whenever no key is configured or the service does not answer
                    // with status 200.
                    var longUrl = strParams.Substring(12);
                    CreateBitlyAndOutput(svc, longUrl);
                    _success = true;
                }
                else if (strParams.StartsWith("design"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    var actionString = strParams.Substring(12);
                    // The payload has three '|'-separated parts: the campaign Guid, a free-text
                    // list label that is stored in each created record's name, and a JSON array of
                    // EntityToRunCampaign items.
                    var actionStringArray = actionString.Split('|');
                    var campaignId = actionStringArray[0];
                    var entityListInfo = actionStringArray[1];
                    tracer.Trace("listString " + entityListInfo);

                    var campaignGuid = new Guid(campaignId);
                    tracer.Trace("campaign guid " + campaignGuid);

                    // Loads _firstStep for this campaign. Every record created below is attached
                    // to that first step.
                    GetStepNames(campaignGuid, svc);

                    var stepId = _firstStep;
                    if (stepId == Guid.Empty)
                    {
                        throw new Exception("This campaign does not yet have a step - please save the email module first to run this campaign.");
                    }
                    var entityJson = actionStringArray[2];
                    var entityList = ConvertJsonToObject<List<EntityToRunCampaign>>(entityJson);

                    // Accounts and contacts each get one activityparty record. A
                    // "membertypeselection" item is treated as a marketing list and expanded to
                    // its members, created in batches of 1000. Items with any other logical name
                    // are skipped without an error.
                    foreach (var entityToRun in entityList)
                    {
                        if (entityToRun.LogicalName == "account" ||
                            entityToRun.LogicalName == "contact")
                        {
                            CreateAdItem(campaignGuid, stepId, entityToRun.LogicalName, entityToRun.Id, svc, entityListInfo, entityToRun.Name);
                        }
                        else if (entityToRun.LogicalName == "membertypeselection")
                        {
                            var members = GetMarketingListMember(entityToRun.Id, entityToRun.MemberType, svc);

                            CreateActivitiesForMarketingList(svc, 1000, members, campaignGuid, stepId, entityListInfo);
                        }
                    }
                    _success = true;
                }
                else if (strParams.StartsWith("getentity"))
                {
                    var entityRequest = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest()
                    {
                        EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity,
                        LogicalName = "campaign"
                    };

                    // Reads only entity-level metadata so the three object type codes can be
                    // returned. If any request fails, the codes filled before it keep their values
                    // and Success stays false.
                    var entityResponse = (RetrieveEntityResponse)svc.Execute(entityRequest);

                    _campaignOTC = entityResponse.EntityMetadata.ObjectTypeCode.Value;


                    var stepEntityRequest = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest()
                    {
                        EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity,
                        LogicalName = "campaignactivity"
                    };

                    var stepEntityResponse = (RetrieveEntityResponse)svc.Execute(stepEntityRequest);

                    _campaignStepOTC = stepEntityResponse.EntityMetadata.ObjectTypeCode.Value;

                    var campaignAutomationEntityRequest = new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest() {
                        EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity,
                        LogicalName = "activityparty"
                    };

                    var campaignAutomationEntityResponse = (RetrieveEntityResponse)svc.Execute(campaignAutomationEntityRequest);

                    _campaignAutomationOTC = campaignAutomationEntityResponse.EntityMetadata.ObjectTypeCode.Value;

                    _success = true;
                }
                else if (strParams.StartsWith("deletecamp"))
                {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    var campaignString = strParams.Substring(13);
                    var campaignGuid = new Guid(campaignString);
                    // Only reloads the campaign's name and first step into the result; nothing is
                    // deleted here.
                    GetStepNames(campaignGuid, svc);
                    _success = true;
                } else if(strParams.StartsWith("delstepcount")) {
                    var stepsString = strParams.Substring(13);
                    var stepList = ConvertJsonToObject<List<Guid>>(stepsString);
                    // Success is exactly the helper's result: false when any request in its batch
                    // faulted.
                    _success = GetStepMemberCount(stepList, svc);

                } else if(strParams.StartsWith("report")) {
                    TelriNia.Xrm.PowerPack.Registration.LicenseKeyStatus.ConfirmRegistration(regInfo, "pma", pvdr);
                    var campaignString = strParams.Substring(10);

                    var campaignId = new Guid(campaignString);
                    _report = GetReportData(campaignId, svc);
                    _success = true;
                }
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                _errorMessage = ex.Message;
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message))
                    _errorMessage = _errorMessage + "|" + ex.Detail.Message;
                _errorType = "Dynamics CRM";
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                _errorType = "Unknown";
            }
            // Reached on every path, including after an error, so the caller always gets a
            // serialized result instead of an exception.
            return ToJSONString();
        }
        /// <summary>
        /// Asks the server for an aggregate: activityparty rows whose activity is regarding the
        /// campaign, grouped by step id, deleted flag and creation day, with a distinct count of
        /// parties per group. One step can therefore come back as several rows, which
        /// ParseReportResult adds up.
        /// </summary>
        private Dictionary<Guid, StepReport> GetReportData(Guid campaignId, IOrganizationService svc) {
            Dictionary<Guid, StepReport> stepReports = new Dictionary<Guid, StepReport>();

            var fetchXML = string.Format(@"<fetch aggregate='true' >
                                                <entity name='activityparty' >
                                                    <attribute name='activityid' alias='campaignactivityid' groupby='true' />
                                                    <attribute name='ispartydeleted' alias='ispartydeleted' groupby='true' />
                                                    <attribute name='overriddencreatedon' alias='activityday' groupby='true' dategrouping='day' />
                                                        <attribute name='partyid' alias='totalcount' distinct='true' aggregate='count' />
                                                    <link-entity name='activitypointer' to='activityid' from='activityid' alias='activity'>
                                                        <filter type='and' >
                                                        <condition attribute='regardingobjectid' operator='eq' value='{0}' />
                                                        </filter>
                                                    </link-entity>
                                                    <link-entity name='systemuser' to='partyid' from='systemuserid' link-type='outer' alias='systemuser' >
                                                    </link-entity>
                                                </entity>
                                            </fetch>", campaignId.ToString());

            EntityCollection result = svc.RetrieveMultiple(new FetchExpression(fetchXML));

            return ParseReportResult(stepReports, result);
        }
        /// <summary>
        /// Sums the grouped rows into one StepReport per step. Rows whose ispartydeleted is true
        /// add to ActiveUsers; all other rows, including rows without the flag, add to
        /// InactiveUsers. Example: rows (A, true, day1, 3), (A, true, day2, 2) and (A, false, day1,
        /// 4) give A ActiveUsers 5 and InactiveUsers 4.
        /// </summary>
        private Dictionary<Guid, StepReport> ParseReportResult(Dictionary<Guid, StepReport> stepReports, EntityCollection result) {
            foreach(var entity in result.Entities) {

                int activeState = -1;
                Guid activeId = Guid.Empty;
                int totalCount = 0;

                StepReport stepReport = null;
                // A row without a step id is counted under Guid.Empty.
                if(entity.GetAttributeValue<AliasedValue>("campaignactivityid") != null) {
                    activeId = ((EntityReference)entity.GetAttributeValue<AliasedValue>("campaignactivityid").Value).Id;
                    stepReports.TryGetValue(activeId, out stepReport);
                }
                if (entity.GetAttributeValue<AliasedValue>("ispartydeleted") != null)
                {
                    activeState = (bool)entity.GetAttributeValue<AliasedValue>("ispartydeleted").Value ? 1 : 0;
                }
                if (entity.GetAttributeValue<AliasedValue>("totalcount") != null) {
                    totalCount = (int)entity.GetAttributeValue<AliasedValue>("totalcount").Value;
                }

                // The first row for a step creates its entry; later rows for the same step add to
                // the counts already there.
                if (stepReport == null) {
                    stepReport = new StepReport();
                    if(activeState == 1) {
                        stepReport.ActiveUsers = totalCount;
                    } else {
                        stepReport.InactiveUsers = totalCount;
                    }

                    stepReports.Add(activeId, stepReport);
                } else {
                    if(activeState == 1)
                    {
                        stepReport.ActiveUsers += totalCount;
                    }
                    else
                    {
                        stepReport.InactiveUsers += totalCount;
                    }
                    stepReports[activeId] = stepReport;
                }
                
            }

            return stepReports;
        }
        /// <summary>
        /// entityType carries an option value: "117520000" selects accounts joined on accountid,
        /// and "117520001" selects contacts joined on contactid. Any other value is used as the
        /// entity name unchanged, with an empty join attribute.
        /// </summary>
        private EntityCollection GetMarketingListMember(Guid marketingListId, string entityType, IOrganizationService svc)
        {
            string marketingListMemberEntityType = "";
            if (entityType == "117520000")
            {
                entityType = "account";
                marketingListMemberEntityType = "accountid";
            }
            else if (entityType == "117520001")
            {
                entityType = "contact";
                marketingListMemberEntityType = "contactid";
            }
            
            EntityCollection listMembers = new EntityCollection();

            QueryExpression memberQuery = new QueryExpression(entityType);
            memberQuery.ColumnSet = new ColumnSet("donotphone", "donotemail");
            // The inner join on listmember keeps only the records that belong to the given
            // marketing list.
            memberQuery.LinkEntities.Add(new LinkEntity(entityType, "listmember", marketingListMemberEntityType, "entityid", JoinOperator.Inner));
            memberQuery.LinkEntities[0].LinkCriteria.AddCondition(new ConditionExpression("listid", ConditionOperator.Equal, marketingListId));
            memberQuery.PageInfo.PageNumber = 1;
            listMembers = svc.RetrieveMultiple(memberQuery);
            EntityCollection page = listMembers;
            // Follows the paging cookie until MoreRecords is false and appends each page to the
            // first result. The returned collection therefore holds every member, not just the
            // first page.
            while (page.MoreRecords)
            {
                memberQuery.PageInfo.PageNumber++;
                memberQuery.PageInfo.PagingCookie = page.PagingCookie;
                page = svc.RetrieveMultiple(memberQuery);
                listMembers.Entities.AddRange(page.Entities);
            }
            return listMembers;
        }
        /// <summary>
        /// Sends the members in slices of batchSize. Example: 2500 members with a batch size of
        /// 1000 give slices of 1000, 1000 and 500, and then the loop stops on the empty list.
        /// </summary>
        private void CreateActivitiesForMarketingList(IOrganizationService svc, int batchSize, EntityCollection allListMembers, Guid campaignGuid, Guid stepId, string entityListInfo)
        {

            try
            {
                string faults = "";
                for(List<Entity> entityList = allListMembers.Entities.ToList(); entityList.Count > 0; entityList = entityList.Skip(batchSize).ToList())
                {
                    var entityMembers = entityList.Take(batchSize).ToList();
                    ExecuteMultipleResponse response = CreateActivityBatch(svc, entityMembers, campaignGuid, stepId, entityListInfo);
                    // Each failed create adds its message to faults. The later batches still run,
                    // and one exception listing every message is thrown only after all batches, so
                    // records created successfully are kept.
                    foreach (var item in response.Responses.Where(r => r.Fault != null))
                        faults = faults + item.Fault.Message + " ";
                }
                if (faults != "")
                    throw new Exception(faults);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        /// <summary>
        /// Builds one ExecuteMultiple request that holds a create for each member. ContinueOnError
        /// together with ReturnResponses lets one failing create leave the others running while its
        /// fault is still reported.
        /// </summary>
        private ExecuteMultipleResponse CreateActivityBatch(IOrganizationService svc, List<Entity> listMembers, Guid campaignGuid, Guid stepId, string entityListInfo)
        {
            var batchCreateOrganizationRequest = new ExecuteMultipleRequest()
            {
                Requests = new OrganizationRequestCollection(),
                Settings = new ExecuteMultipleSettings
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                }
            };

            listMembers.ForEach(listMember => {

                var donotphone = listMember.GetAttributeValue<string>("donotphone");
                var donotemail = listMember.GetAttributeValue<string>("donotemail");
                // Builds the record name from the donotphone and donotemail values read as
                // strings. Example: "a" and "b" give "a:b"; a blank donotphone gives just "b". The
                // list label is then appended after "|".
                var location = !string.IsNullOrWhiteSpace(donotphone) ? donotphone + ":" + donotemail : donotemail;

                var subject = location + "|" + entityListInfo;
                Entity party = new Entity("activityparty");
                party["name"] = subject;
                party["campaign"] = new EntityReference("campaign", campaignGuid);
                party["campaignactivity"] = new EntityReference("campaignactivity", stepId);

                // Only accounts and contacts get a template reference; a member of any other
                // entity is created without one.
                if (listMember.LogicalName == "account")
                {
                    party["accounttemplateid"] = new EntityReference("account", listMember.Id);
                }
                else if (listMember.LogicalName == "contact")
                {
                    party["contacttemplateid"] = new EntityReference("contact", listMember.Id);
                }

                CreateRequest createParty = new CreateRequest();
                createParty.Target = party;
                batchCreateOrganizationRequest.Requests.Add(createParty);

                
            });
            return (ExecuteMultipleResponse)svc.Execute(batchCreateOrganizationRequest);
        }
        /// <summary>
        /// Creates a single record immediately instead of batching it. Any logical name other than
        /// "account" is stored as a contact reference.
        /// </summary>
        private void CreateAdItem(Guid campaignGuid, Guid stepId, string logicalName, Guid logicalId, IOrganizationService svc, string entityListInfo, string entityName)
        {
            
            string subject = entityName + "|" + entityListInfo;
            Entity party = new Entity("activityparty");
            party["name"] = subject;
            party["campaign"] = new EntityReference("campaign", campaignGuid);
            party["campaignactivity"] = new EntityReference("campaignactivity", stepId);
            if (logicalName == "account")
            {
                party["accounttemplateid"] = new EntityReference("account", logicalId);
            }
            else
            {
                party["contacttemplateid"] = new EntityReference("contact", logicalId);
            }


            svc.Create(party);
        }

        private void GetStepNames(Guid campaignId, IOrganizationService svc)
        {
            // Cleared first, so a campaign without a first step cannot keep the id from an earlier
            // call. _firstStepName and _campaignName are not cleared and keep earlier values when
            // the new record lacks them.
            _firstStep = Guid.Empty;

            QueryExpression stepQuery = new QueryExpression();
            stepQuery.EntityName = "campaign";
            stepQuery.ColumnSet = new ColumnSet();
            stepQuery.ColumnSet.Columns.Add("firststepid");
            stepQuery.ColumnSet.Columns.Add("name");
            stepQuery.Criteria.AddCondition("campaignid", ConditionOperator.Equal, campaignId);

            EntityCollection campaigns = svc.RetrieveMultiple(stepQuery);

            // Assumes the query matched one campaign. With no match, Entities[0] throws, and
            // Execute reports that as "Unknown".
            if (campaigns.Entities[0].GetAttributeValue<EntityReference>("firststepid") != null)
            {
                _firstStep = campaigns.Entities[0].GetAttributeValue<EntityReference>("firststepid").Id;
                _firstStepName = campaigns.Entities[0].GetAttributeValue<EntityReference>("firststepid").Name;
            }

            if (campaigns.Entities[0].GetAttributeValue<string>("name") != null)
            {
                _campaignName = campaigns.Entities[0].GetAttributeValue<string>("name");
            }
        }

        /// <summary>
        /// Turns each campaignactivity of the campaign into a Step and appends it to _stepList,
        /// which the caller must have created beforehand.
        /// </summary>
        private void GetStepListInfo(Guid campaignId, IOrganizationService svc)
        {
            QueryExpression stepQuery = new QueryExpression {
                EntityName = "campaignactivity",
                ColumnSet = new ColumnSet()
            };

            stepQuery.ColumnSet.Columns.Add("campaignactivityid");
            stepQuery.ColumnSet.Columns.Add("name");
            stepQuery.ColumnSet.Columns.Add("campaign");
            stepQuery.ColumnSet.Columns.Add("description");
            stepQuery.ColumnSet.Columns.Add("data");
            stepQuery.ColumnSet.Columns.Add("stepactiontype");
            stepQuery.ColumnSet.Columns.Add("truestepid");
            stepQuery.ColumnSet.Columns.Add("falsestepid");

            stepQuery.Criteria = new FilterExpression();
            stepQuery.Criteria.AddCondition("campaign", ConditionOperator.Equal, campaignId);

            EntityCollection stepCollection = svc.RetrieveMultiple(stepQuery);

            foreach (var step in stepCollection.Entities)
            {
                Step stepObj = new Step();
                stepObj.Id = step.Id;

                stepObj.Data = step.GetAttributeValue<string>("data");
                stepObj.Description = step.GetAttributeValue<string>("description");
                stepObj.Name = step.GetAttributeValue<string>("name");

                if (step.GetAttributeValue<OptionSetValue>("stepactiontype") != null)
                {
                    // Maps the four stored option values to type names. Any other value leaves
                    // Type unset.
                    switch (step.GetAttributeValue<OptionSetValue>("stepactiontype").Value)
                    {
                        case 722710000:
                            stepObj.Type = "Start";
                            break;
                        case 722710001:
                            stepObj.Type = "Decision";
                            break;
                        case 722710002:
                            stepObj.Type = "End";
                            break;
                        case 722710003:
                            stepObj.Type = "End (Cancelled)";
                            break;
                    }
                }

                // Next is always created, so a consumer can read TrueStep and FalseStep without a
                // null check on Next; either one stays empty when the record has no link.
                stepObj.Next = new NextStep();
                if (step.GetAttributeValue<EntityReference>("truestepid") != null)
                {
                    stepObj.Next.TrueStep = step.GetAttributeValue<EntityReference>("truestepid").Id;
                }

                if (step.GetAttributeValue<EntityReference>("falsestepid") != null)
                {
                    stepObj.Next.FalseStep = step.GetAttributeValue<EntityReference>("falsestepid").Id;
                }

                _stepList.Add(stepObj);
            }
        }

        /// <summary>
        /// A Step without an Id is created and, when ParentId is given, linked from its parent. A
        /// Step with an Id updates the existing record. Either way, the step's id ends up in
        /// _campaignStepGuid.
        /// </summary>
        private void CreateOrUpdateStep(IServiceProvider serviceProvider, IOrganizationService svc, Step formStep)
        {
            Entity stepCreate = new Entity("campaignactivity");
            stepCreate["name"] = formStep.Name;
            stepCreate["campaign"] = formStep.Campaign.Value;
            // Keeps descriptions shorter than 2000 characters. Longer ones are cut to 1996
            // characters plus " ...", which is exactly 2000. Example: 2500 characters become 1996
            // + 4 = 2000.
            if (formStep.Description.Length < 2000)
            {
                stepCreate["description"] = formStep.Description;
            }
            else
            {
                stepCreate["description"] = formStep.Description.Substring(0, 1996) + " ...";
            }

            stepCreate["data"] = formStep.Data;
            // These are placeholders: "campaign" is replaced by an EntityReference further down,
            // and "stepactiontype" by an OptionSetValue when Type matches one of the four names.
            // For any other Type, the raw string set here is what gets sent.
            stepCreate["stepactiontype"] = formStep.Type;

            EntityReference campaignReference;
            if (formStep.Next.TrueStep.HasValue)
            {
                var trueStepGuid = formStep.Next.TrueStep.Value;
                var trueStepReference = new EntityReference("campaignactivity", trueStepGuid);
                stepCreate["truestepid"] = trueStepReference;
            }

            if (formStep.Next.FalseStep.HasValue)
            {
                var falseStepGuid = formStep.Next.FalseStep.Value;
                var falseStepReference = new EntityReference("campaignactivity", falseStepGuid);
                stepCreate["falsestepid"] = falseStepReference;

            }

            campaignReference = new EntityReference("campaign", formStep.Campaign.Value);
            stepCreate["campaign"] = campaignReference;

            // Mirror of the mapping in GetStepListInfo; the two lists must stay in step so a saved
            // type reads back under the same name.
            switch (formStep.Type)
            {
                case "Start":
                    stepCreate["stepactiontype"] = new OptionSetValue(722710000);
                    break;
                case "Decision":
                    stepCreate["stepactiontype"] = new OptionSetValue(722710001);
                    break;
                case "End":
                    stepCreate["stepactiontype"] = new OptionSetValue(722710002);
                    break;
                case "End (Cancelled)":
                    stepCreate["stepactiontype"] = new OptionSetValue(722710003);
                    break;
            }

            if (!formStep.Id.HasValue)
            {
                _campaignStepGuid = svc.Create(stepCreate);

                // ParentPath true links the new step as the parent's true branch and false links
                // it as the false branch; the parent's other branch keeps its value.
                if (formStep.ParentId.HasValue)
                {
                    var parentGuid = formStep.ParentId.Value;
                    var parentPath = formStep.ParentPath;

                    AddStepToItem(parentGuid, _campaignStepGuid, parentPath, svc);
                }
            }
            else
            {
                _campaignStepGuid = formStep.Id.Value;

                stepCreate.Id = formStep.Id.Value;
                svc.Update(stepCreate);
            }
        }

        /// <summary>
        /// Makes stepId the campaign's first step by reading the campaign and writing it back with
        /// firststepid replaced.
        /// </summary>
        private void AddStepToItem(Guid campaignId, Guid stepId, IOrganizationService svc)
        {
            var campaignColumnSet = new ColumnSet("firststepid");

            var campaignRetreive = svc.Retrieve("campaign", campaignId, campaignColumnSet);
            campaignRetreive["firststepid"] = new EntityReference("campaignactivity", stepId);
            campaignRetreive.Id = campaignId;

            svc.Update(campaignRetreive);
            _success = true;
        }
        /// <summary>
        /// Overload used when a new step is created under a parent. It rewrites one branch link on
        /// the parent step and leaves the other branch as it was.
        /// </summary>
        private void AddStepToItem(Guid parentId, Guid stepId, bool parentPath, IOrganizationService svc)
        {
            var parentColumnSet = new ColumnSet("falsestepid", "truestepid");

            var parentStepRetreive = svc.Retrieve("campaignactivity", parentId, parentColumnSet);

            if(parentPath)
            {
                var stepETR = new EntityReference("campaignactivity", stepId);
                parentStepRetreive["truestepid"] = stepETR;

                svc.Update(parentStepRetreive);
            } else
            {
                var stepETR = new EntityReference("campaignactivity", stepId);
                parentStepRetreive["falsestepid"] = stepETR;

                svc.Update(parentStepRetreive);
            }
        }

        /// <summary>
        /// Looks up the key and, when one exists, calls the shorten endpoint. The base address
        /// comes from the POMA_BITLY_API_ADDRESS environment variable, or the public Bitly address
        /// when that variable is unset. BitlyUrl is filled only from a parsed body with status_code
        /// "200" and data present.
        /// </summary>
        private void CreateBitlyAndOutput(IOrganizationService svc, string longUrl)
        {
            var bitlyApiKey = GetBitlyApiKey(svc);

            if(!string.IsNullOrWhiteSpace(bitlyApiKey))
            {
                string bitlyApiUrl = string.Format("{0}/v3/shorten?access_token={1}&longUrl={2}", Environment.GetEnvironmentVariable("POMA_BITLY_API_ADDRESS") ?? "https://api-ssl.bitly.com", bitlyApiKey, longUrl);

                var bitlyRequest = WebRequest.Create(bitlyApiUrl) as HttpWebRequest;
                
                bitlyRequest.Method = "GET";
                bitlyRequest.ServicePoint.Expect100Continue = false;
                // A 20-second limit; a timeout or an HTTP error throws, and Execute reports it as
                // "Unknown".
                bitlyRequest.Timeout = 20000;
                bitlyRequest.ContentType = @"application/json";

                var webResponse = bitlyRequest.GetResponse();
                var respStream = webResponse.GetResponseStream();
                var reader = new StreamReader(respStream);

                
                string objText = reader.ReadToEnd();
                
                BitlyShortenBody bitly = ConvertJsonToObject<BitlyShortenBody>(objText);

                if(bitly != null && bitly.status_code == "200")
                {
                    if(bitly.data != null)
                    {
                        _BitlyUrl = bitly.data.url;
                    } else
                    {
                        _BitlyUrl = "";
                    }
                } else
                {
                    _BitlyUrl = "";
                }
            } else
            {
                _BitlyUrl = "";
            }
        }
        /// <summary>
        /// The key is the passwordhash value of the first system user whose first name is
        /// "bitly.api". With no such user, the empty string returned here makes the caller skip the
        /// web call.
        /// </summary>
        private string GetBitlyApiKey(IOrganizationService svc)
        {
            var filter = new FilterExpression();
            filter.AddCondition("firstname", ConditionOperator.Equal, "bitly.api");

            var bitlyApiUserRequest = new QueryExpression {
                EntityName = "systemuser",
                ColumnSet = new ColumnSet("firstname", "passwordhash"),
                Criteria = filter,              
            };

            EntityCollection bitlyApiUserResult = svc.RetrieveMultiple(bitlyApiUserRequest);
            if(bitlyApiUserResult.Entities.Count > 0)
            {
                return bitlyApiUserResult.Entities[0].GetAttributeValue<string>("passwordhash");
            } else
            return "";
        }

        /// <summary>
        /// Rewrites only the true and false links of each step in one batch. A missing link is
        /// written as null, which clears it on the record. Every Step must carry an Id, or
        /// step.Id.Value throws before anything is sent.
        /// </summary>
        private bool UpdateSteps(IOrganizationService svc, List<Step> stepList)
        {
            bool hasSuccess = true;

            var batchUpdateRequest = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            foreach(var step in stepList)
            {
                Entity campaignAction = new Entity();
                UpdateRequest updateRequest = new UpdateRequest { Target = campaignAction };

                campaignAction.LogicalName = "campaignactivity";
                campaignAction.Id = step.Id.Value;

                campaignAction.Attributes["campaignactivityid"] = step.Id.Value;

                if(step.Next.FalseStep.HasValue)
                {
                    campaignAction.Attributes["falsestepid"] = new EntityReference("campaignactivity", step.Next.FalseStep.Value);
                } else
                {
                    campaignAction.Attributes["falsestepid"] = null;
                }

                if (step.Next.TrueStep.HasValue)
                {
                    campaignAction.Attributes["truestepid"] = new EntityReference("campaignactivity", step.Next.TrueStep.Value);
                }
                else
                {
                    campaignAction.Attributes["truestepid"] = null;
                }


                batchUpdateRequest.Requests.Add(updateRequest);           
            }

            var response = svc.Execute(batchUpdateRequest) as ExecuteMultipleResponse;

            // Fault texts are appended to ErrorMessage, separated by spaces. Requests without a
            // fault are still applied, because ContinueOnError is set.
            for(var i = 0; i < response.Responses.Count; i++)
            {
                if(response.Responses[i].Fault != null)
                {
                    _errorMessage = _errorMessage + response.Responses[i].Fault.ToString() + " ";
                }
            }

            if(response.IsFaulted)
            {
                hasSuccess = false;
            } else
            hasSuccess = true;

            return hasSuccess;
        }
        /// <summary>
        /// For each given id, updates the activityparty record with that id: it clears its
        /// campaignactivity link and sets allcampaignmemberactivityupdated to the string "false",
        /// all in one batch. It returns false when any request faulted, after adding the fault
        /// texts to ErrorMessage.
        /// </summary>
        private bool GetStepMemberCount(List<Guid> stepIdList, IOrganizationService svc)
        {
            var batchUpdateRequest = new ExecuteMultipleRequest()
            {
                Settings = new ExecuteMultipleSettings()
                {
                    ContinueOnError = true,
                    ReturnResponses = true
                },
                Requests = new OrganizationRequestCollection()
            };

            foreach (var stepId in stepIdList)
            {
                Entity campaignAction = new Entity();
                UpdateRequest updateRequest = new UpdateRequest { Target = campaignAction };

                campaignAction.LogicalName = "activityparty";
                campaignAction.Id = stepId;

                campaignAction.Attributes["campaignactivity"] = null;
                campaignAction.Attributes["allcampaignmemberactivityupdated"] = "false";


                batchUpdateRequest.Requests.Add(updateRequest);
            }

            var response = svc.Execute(batchUpdateRequest) as ExecuteMultipleResponse;

            for (var i = 0; i < response.Responses.Count; i++)
            {
                if (response.Responses[i].Fault != null)
                {
                    _errorMessage = _errorMessage + response.Responses[i].Fault.ToString() + " ";
                }
            }

            bool hasSuccess;

            if(response.IsFaulted)
            {
                hasSuccess = false;
            } else
            hasSuccess = true;

            return hasSuccess;
        }

        /// <summary>
        /// Encodes the text as UTF-16. The JSON serializer detects UTF-16 as well as UTF-8, so
        /// these helpers accept the same text as ConvertJsonToObject, which encodes as UTF-8. The
        /// empty list is replaced by the parsed result, which is null for the JSON literal null.
        /// </summary>
        private List<Guid> ConvertJsonToGuidList(string jsonInput)
        {
            List<Guid> guidList = new List<Guid>();
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonInput));
            try
            {
                DataContractJsonSerializer se = new DataContractJsonSerializer(typeof(List<Guid>));
                guidList = se.ReadObject(ms) as List<Guid>;
            }
            finally
            {
                ms?.Dispose();
            }
            return guidList;
        }

        /// <summary>
        /// Guid.Parse throws a FormatException on malformed text, so a bad id ends the command
        /// through Execute's generic catch.
        /// </summary>
        private Guid ConvertToGuid(string jsonInput)
        {
            return Guid.Parse(jsonInput);
        }
        /// <summary>
        /// Returns null when the JSON is the literal null. The callers then fail on the first
        /// member access, and Execute reports that as "Unknown".
        /// </summary>
        private Step ConvertJsonToStep(string jsonInput)
        {
            Step newStep = null;
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonInput));
            try
            {
                DataContractJsonSerializer se = new DataContractJsonSerializer(typeof(Step));
                newStep = se.ReadObject(ms) as Step;
            }
            finally
            {
                ms?.Dispose();
            }
            return newStep;
        }

        private List<Step> ConvertJsonToStepList(string jsonInput)
        {
            List<Step> newStep = new List<Step>();
            var ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonInput));
            try
            {
                DataContractJsonSerializer se = new DataContractJsonSerializer(typeof(List<Step>));
                newStep = se.ReadObject(ms) as List<Step>;
            }
            finally
            {
                ms?.Dispose();
            }
            return newStep;
        }
        /// <summary>
        /// Deletes one record per call; an empty list deletes nothing. If a delete fails, the
        /// records already deleted stay deleted and the rest are skipped.
        /// </summary>
        private void DeleteAdItem(IOrganizationService svc, List<Guid> keyList)
        {
            foreach(var key in keyList)
            {
                svc.Delete("campaignactivity", key);
            }
        }

        /// <summary>
        /// Casts the result directly, so JSON of the wrong shape throws instead of returning null.
        /// </summary>
        T ConvertJsonToObject<T>(string obj)
        {
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(T));

            var ms = new MemoryStream(Encoding.UTF8.GetBytes(obj));
            return (T)jsonSerializer.ReadObject(ms);
        }
    }

}
