/*
 * Builds one page of campaign records for a grid. Execute reads the request from JSON into
 * passedDetail and looks up the current user's time zone name. It then runs two FetchXML queries,
 * reduces their rows to one NurtureRecord per name, and appends them to the shared
 * entityCollection. Each record's creation time is converted into the user's zone and stored as
 * text. Execute parses that text back to sort newest first, then sets TotalRecords and MoreRecords
 * and keeps only the requested page. The time zone must be resolved before either query method
 * runs, because both read the tz field.
 */
#region Using Directives

#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Principal;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using Convert = System.Convert;

#endregion

#endregion

namespace TelriNia.Xrm.PowerPack.PowerMarketingAutomation.Extensions.CampaignGridExtension
{
    public class GetAutomationCampaign : POExtension
    {
        #region Fields

        /// <summary>
        /// Backing list behind entityCollection; both query methods append to it, and Execute
        /// replaces it with the sorted page.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private List<NurtureRecord> _entityCollection;
        /// <summary>
        /// Request parameters deserialized in Execute. The query methods read NurtureCampaignID
        /// from it, and Execute writes TotalRecords and MoreRecords back into it.
        /// </summary>
        public PassedDetail passedDetail;
        /// <summary>
        /// Standard time zone name of the current user, set by GetTimezone at the start of Execute
        /// and passed by both query methods to ConvertCreatedOnTime.
        /// </summary>
        private string tz;

        #endregion

        #region Constructors

        /// <summary>Initializes a new instance of the <see cref="GetAutomationCampaign" /> class.</summary>
        public GetAutomationCampaign()
        {
        }

        #endregion

        #region Properties

        [DataMember]
        public List<NurtureRecord> entityCollection
        {
            get { return _entityCollection; }
            set { _entityCollection = value; }
        }

        #endregion

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            this.passedDetail = JsonHelper.JsonDeserialize<PassedDetail>(strParams);
            this.entityCollection = new List<NurtureRecord>();
            // Resolved before the queries because each record's time is converted with it; new
            // Guid throws FormatException when CurrentUserID is not a GUID string.
            tz = GetTimezone(svc, new Guid(this.passedDetail.CurrentUserID));
            GetActiveCampaigns(svc);
            GetActiveLocalMarketingCampaigns(svc);
            var offset = 0;
            // Page numbers of 1 or less start at offset 0; for example PageNumber 3 with PageSize
            // 10 gives offset 20.
            if (this.passedDetail.PageNumber > 1) offset = (this.passedDetail.PageNumber - 1) * this.passedDetail.PageSize;
            // Sorts newest first by parsing back the text that the query methods wrote in this
            // exact format, so the sort has minute precision in the user's zone.
            this.entityCollection = this.entityCollection.OrderByDescending(x => DateTime.ParseExact(x.CreatedOn, "MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture)).ToList();
            // There are more records only when the list runs past the end of this page: with
            // offset 20 and PageSize 10, 35 records give true and 30 give false.
            this.passedDetail.MoreRecords = this.entityCollection.Count > offset + this.passedDetail.PageSize;
            this.passedDetail.TotalRecords = this.entityCollection.Count;
            // A full page is cut with GetRange, for example records 21 to 30 of 35. Otherwise Skip
            // returns whatever remains, for example 5 of 25, or none when the offset is past the
            // end.
            if (this.entityCollection.Count > offset + this.passedDetail.PageSize) this.entityCollection = this.entityCollection.GetRange(offset, this.passedDetail.PageSize);
            else this.entityCollection = this.entityCollection.Skip(offset).ToList();
            // Returns the string that ToJSONString builds once entityCollection holds only the
            // page.
            return ToJSONString();
        }

        private void GetActiveCampaigns(IOrganizationService service)
        {
            // Reads the steps of the campaign whose ID is NurtureCampaignID, limited to activity
            // type printhousemailing. SecurityElement.Escape replaces XML special characters so
            // the ID cannot close the value attribute early. msdyncrm_name is requested under two
            // aliases, name and msdyncrm_name, and the code below reads both.
            var fetch = @"<fetch mapping='logical' distinct='true'>
        <entity name='msdyncrm_msdyncrm_salesaccelerator_msdy_4f02f68cf90147ea96f54cb08fe6175e'>
          <attribute name='msdyncrm_salesacceleratorstepid' alias='salesacceleratorstepid' />
          <attribute name='msdyncrm_name' alias='msdyncrm_name' />
          <attribute name='msdyncrm_name' alias='name' />
          <attribute name='msdyncrm_salesacceleratorstepid' />
          <attribute name='createdon' />
          <attribute name='msdyncrm_steptype' alias='msdyncrm_steptype' />
          <attribute name='msdyncrm_parentstepid' />
          <attribute name='msdyncrm_marketingemailid' />
          <attribute name='msdyncrm_marketingformid' />
          <attribute name='msdyncrm_marketingformcompletedid' />
          <attribute name='msdyncrm_emailopened' />
          <attribute name='msdyncrm_emailclicked' />
          <attribute name='msdyncrm_emaildelivered' />
          <attribute name='msdyncrm_othersalesaccelerator' />
          <attribute name='msdyncrm_othersalesacceleratorstepid' />
          <attribute name='msdyncrm_newactivity' />
          <attribute name='msdyncrm_smsid' />
          <attribute name='msdyncrm_marketingfax' />
          <attribute name='msdyncrm_marketingfaxid' />
          <attribute name='msdyncrm_phonecallactivityid' />
          <attribute name='msdyncrm_marketingtaskid' />
          <attribute name='msdyncrm_linkedinmessageid' />
          <attribute name='msdyncrm_socialactivityid' />
          <attribute name='msdyncrm_mobileofflineprofileitemid' />
          <attribute name='msdyncrm_othersalesacceleratorstepid' />
          <attribute name='msdyncrm_waitperiod' />
          <attribute name='msdyncrm_waittype' />
          <attribute name='msdyncrm_waituntilcondition' />
          <attribute name='msdyncrm_waituntillogicaloperator' />
          <attribute name='msdyncrm_waituntilfield' />
          <filter type='and'>
            <condition attribute='msdyncrm_salesacceleratorid' operator='eq' value='" +
                        SecurityElement.Escape(this.passedDetail.NurtureCampaignID) + @"'/>
            <condition attribute='msdyncrm_activitytype' operator='eq' value='printhousemailing'/>
          </filter>
        </entity>
      </fetch >";
            var campaignActionsCollection = service.RetrieveMultiple(new FetchExpression(fetch));
            // Rows are grouped by step name, so each distinct name yields exactly one record.
            var activities = campaignActionsCollection.Entities.GroupBy(x => ((AliasedValue) x.Attributes["name"]).Value.ToString()).ToList();
            foreach (var activity in activities)
            {
                var actions = activity.ToList();
                // Of rows sharing a name, only the one with the latest createdon is kept; rows
                // named alike and created at 09:00 and 14:00 keep the 14:00 row.
                var action = actions.OrderByDescending(x => (DateTime) x.Attributes["createdon"]).First();
                var record = new NurtureRecord();
                DateTime dtCreate = new DateTime();
                record.EntityName = "campaignactivity";
                record.EntityID = ((AliasedValue) action.Attributes["salesacceleratorstepid"]).Value.ToString();
                // FullName and Name both hold the step name, one read through the name alias and
                // the other through msdyncrm_name.
                record.FullName = ((AliasedValue) action.Attributes["name"]).Value.ToString();

                if (action.Contains("msdyncrm_name")) record.Name = ((AliasedValue) action.Attributes["msdyncrm_name"]).Value.ToString();

                if (action.Contains("msdyncrm_steptype"))
                {
                    int value = ((OptionSetValue) ((AliasedValue) action.Attributes["msdyncrm_steptype"]).Value).Value;
                    // Enum.GetName turns the option value into a member name, so 722710001 gives
                    // Check; a value outside StepType yields null.
                    record.StepType = Enum.GetName(typeof(StepType), value);
                }

                // The DateTime is formatted as text in the current culture and parsed back; if
                // parsing fails, dtCreate is DateTime.MinValue.
                DateTime.TryParse(action.Attributes["createdon"].ToString(), out dtCreate);

                // Written in the same format that Execute passes to ParseExact, so the two format
                // strings must change together.
                record.CreatedOn = ConvertCreatedOnTime(dtCreate, tz).ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture);

                entityCollection.Add(record);
            }
        }

        private void GetActiveLocalMarketingCampaigns(IOrganizationService service)
        {
            // Reads the local marketing campaign whose own ID equals NurtureCampaignID, escaped
            // the same way as in GetActiveCampaigns.
            var fetch = @"<fetch mapping='logical' distinct='true'>
        <entity name='msdyncrm_localmarketingcampaign'>
          <attribute name='msdyncrm_localmarketingcampaignid' alias='localmarketingcampaignid' />
          <attribute name='msdyncrm_marketingemailid' />
          <attribute name='msdyncrm_marketingformcompletedid' />
          <attribute name='msdyncrm_marketingformid' />
          <attribute name='msdyncrm_marketingfax' />
          <attribute name='msdyncrm_newactivity' />
          <attribute name='msdyncrm_othersalesaccelerator' />
          <attribute name='msdyncrm_othersalesacceleratorstep' />
          <attribute name='msdyncrm_parentstep' />
          <attribute name='msdyncrm_printhousemailing' />
          <attribute name='msdyncrm_name' alias='msdyncrm_name' />
          <attribute name='msdyncrm_waittime' />
          <attribute name='msdyncrm_waittimeunit' />
          <attribute name='msdyncrm_waituntildate' />
          <attribute name='msdyncrm_waituntilfield' />
          <attribute name='btl_salesacceleratorstepgroupid' />
          <attribute name='createdon' />
          <filter type='and'>
            <condition attribute='msdyncrm_localmarketingcampaignid' operator='eq' value='" +
                        SecurityElement.Escape(this.passedDetail.NurtureCampaignID) + @"'/>
          </filter>
        </entity>
      </fetch >";
            var localmarketingCampaign = service.RetrieveMultiple(new FetchExpression(fetch));
            // As in GetActiveCampaigns, rows are grouped by name and only the newest row of each
            // group becomes a record, here labelled localmarketingcampaign.
            var localCampaignGroups = localmarketingCampaign.Entities.GroupBy(x => ((AliasedValue) x.Attributes["msdyncrm_name"]).Value.ToString()).ToList();
            foreach (var localCampaignGroup in localCampaignGroups)
            {
                var localCampaign = localCampaignGroup.ToList().OrderByDescending(x => (DateTime) x.Attributes["createdon"]).First();
                var record = new NurtureRecord();
                DateTime dtCreate = new DateTime();
                record.EntityName = "localmarketingcampaign";
                record.EntityID = ((AliasedValue) localCampaign.Attributes["localmarketingcampaignid"]).Value.ToString();
                record.FullName = ((AliasedValue) localCampaign.Attributes["msdyncrm_name"]).Value.ToString();
                if (localCampaign.Contains("msdyncrm_name")) record.Name = ((AliasedValue) localCampaign.Attributes["msdyncrm_name"]).Value.ToString();

                if (localCampaign.Contains("msdyncrm_steptype"))
                {
                    int value = ((OptionSetValue) ((AliasedValue) localCampaign.Attributes["msdyncrm_steptype"]).Value).Value;
                    record.StepType = Enum.GetName(typeof(StepType), value);
                }

                DateTime.TryParse(localCampaign.Attributes["createdon"].ToString(), out dtCreate);

                record.CreatedOn = ConvertCreatedOnTime(dtCreate, tz).ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture);

                entityCollection.Add(record);
            }
        }

        /// <summary>
        /// Converts a UTC time into the system time zone whose StandardName matches tz, or returns
        /// the input unchanged when no zone matches.
        /// </summary>
        private DateTime ConvertCreatedOnTime(DateTime createdOn, string tz)
        {
            ReadOnlyCollection<TimeZoneInfo> timeZoneInfos = TimeZoneInfo.GetSystemTimeZones();

            if (timeZoneInfos != null && timeZoneInfos.Count > 0)
            {
                // Compares tz with each zone's StandardName case-insensitively through ToUpper;
                // the first match's Id is then used to fetch the zone.
                var timeZoneInfoCollection =
                    timeZoneInfos.Where(cd => cd.StandardName.ToUpper().Equals(tz.ToUpper())).ToList();

                if (timeZoneInfoCollection != null && timeZoneInfoCollection.Count > 0)
                {
                    TimeZoneInfo timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneInfoCollection[0].Id);
                    return TimeZoneInfo.ConvertTimeFromUtc(createdOn, timezoneInfo);
                }
            }
            // Reached when no zone matches, including when GetTimezone found no name, so the time
            // stays as it was read.
            return createdOn;
        }

        /// <summary>
        /// Runs two queries: usersettings for the user's timezonecode, then timezonedefinition for
        /// that code's standardname, which ConvertCreatedOnTime matches against system zones.
        /// </summary>
        private string GetTimezone(IOrganizationService service, Guid currentUserId)
        {
            var tz = "";
            // -1 marks that no code was found; the second query runs only for a code of zero or
            // more.
            var settingCode = -1;
            try
            {
                var queryUserSetting = new QueryExpression(@"usersettings");
                var condition = new ConditionExpression();
                condition.Operator = ConditionOperator.Equal;
                condition.AttributeName = @"systemuserid";
                condition.Values.Add(currentUserId);
                queryUserSetting.Criteria.AddCondition(condition);
                queryUserSetting.ColumnSet = new ColumnSet(new string[] { @"timezonecode" });

                var userSettingCollection = service.RetrieveMultiple(queryUserSetting);
                if (condition != null && userSettingCollection.Entities.Count > 0)
                {
                    // Only the first usersettings row is used.
                    var settings = userSettingCollection[0];
                    if (settings.Contains(@"timezonecode"))
                        settingCode = (int)settings.Attributes[@"timezonecode"];
                }

                if (settingCode >= 0)
                {
                    var timezoneCodeCondition = new ConditionExpression();
                    timezoneCodeCondition.Operator = ConditionOperator.Equal;
                    timezoneCodeCondition.AttributeName = @"timezonecode";
                    timezoneCodeCondition.Values.Add(settingCode);

                    var queryTimezoneDefinition = new QueryExpression(@"timezonedefinition");
                    queryTimezoneDefinition.Criteria.AddCondition(timezoneCodeCondition);
                    queryTimezoneDefinition.ColumnSet = new ColumnSet(new string[]
                    { @"standardname" });
                    var userTimezoneCollection = service.RetrieveMultiple(queryTimezoneDefinition);

                    if (userTimezoneCollection != null && userTimezoneCollection.Entities.Count > 0)
                    {
                        // Only the first matching definition is used; if it lacks standardname,
                        // the result stays as initialised.
                        var result = userTimezoneCollection.Entities[0];
                        if (result.Contains(@"standardname"))
                            tz = result.Attributes[@"standardname"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure in either query is rethrown with this message in front, keeping the
                // original as the inner exception.
                var errMsg = @"TelriNia.Xrm.API.MarketindAutomationAPIs.GetUserTimeZone(internal helper method to fetch current user timezone code info from crm timezonedefinition entity ) error: " + ex.Message;
                throw new Exception(errMsg, ex);
            }
            return tz;
        }

        #region Nested Types

        /// <summary>
        /// Integer values of the step type option set; Enum.GetName maps a stored value to one of
        /// these four names.
        /// </summary>
        private enum StepType
        {
            Wait = 722710000,
            Check = 722710001,
            Action = 722710002,
            Custom = 722710003
        }

        #endregion
    }
}
