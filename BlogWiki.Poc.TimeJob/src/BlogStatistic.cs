/*
 * Feature receiver for a site-scoped feature that puts the blog statistics timer job on the site's
 * web application when the feature is activated and removes it when the feature is deactivating.
 * Activation first deletes any job with the same name, so activating again leaves exactly one job.
 * The new job runs on a minute schedule every 30 minutes.
 */
using System.Data.SqlClient;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using BlogWiki.Poc.Common;

namespace BlogWiki.Poc.TimeJob
{
    public class BlogStatistic : SPFeatureReceiver
    {
        /// <summary>
        /// Both methods find the job by this name alone, so the value must stay identical in
        /// activation and deactivation.
        /// </summary>
        const string JOB_NAME = "BlogStatisticsSumTimeJob";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;

            // make sure the job isn't already registered
            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
            {
                // Matching is by name only, so any job with this name in the web application is
                // deleted, whoever created it.
                if (job.Name == JOB_NAME)
                    job.Delete();
            }

            // install the job
            BlogStatisticJob statisticJob = new BlogStatisticJob(JOB_NAME, site.WebApplication);
            // Interval is in minutes. BeginSecond and EndSecond let each start fall between
            // seconds 5 and 59 of the minute.
            SPMinuteSchedule schedule = new SPMinuteSchedule();
            schedule.BeginSecond = 5;
            schedule.EndSecond = 59;
            schedule.Interval = 30;
            statisticJob.Schedule = schedule;
            statisticJob.Update();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPSite site = properties.Feature.Parent as SPSite;

            // remove the scheduled job
            foreach (SPJobDefinition job in site.WebApplication.JobDefinitions)
            {
                if (job.Name == JOB_NAME)
                    job.Delete();
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
