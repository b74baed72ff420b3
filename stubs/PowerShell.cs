// Stand-in for Microsoft.SharePoint.PowerShell (SharePoint 2010 cannot run here): the SharePoint cmdlet bases.
// Processing a record checks that the local farm exists, then runs the cmdlet's own step.
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.PowerShell
{
    public abstract class SPCmdlet : Cmdlet
    {
        protected virtual bool RequireUserFarmAdmin()
        {
            return true;
        }

        protected virtual bool RequireLocalFarmExist()
        {
            return true;
        }

        protected abstract void InternalProcessRecord();

        protected override void ProcessRecord()
        {
            if (RequireLocalFarmExist() && SPFarm.Local == null)
            {
                ThrowTerminatingError(new InvalidOperationException("SharePoint farm not found."), ErrorCategory.ResourceUnavailable, this);
            }

            InternalProcessRecord();
        }

        /// <summary>Ends the command with the error.</summary>
        protected void ThrowTerminatingError(Exception exception, ErrorCategory category, object target)
        {
            // Category and target are ignored and the exception itself is thrown, whereas
            // PowerShell raises a terminating error through an ErrorRecord carrying them.
            throw exception;
        }

        protected void SkipProcessCurrentRecord()
        {
        }

        protected void WriteResult(object sendToPipeline)
        {
            WriteObject(sendToPipeline);
        }
    }

    public abstract class SPSetCmdletBase<TCmdletObject> : SPCmdlet
    {
        protected abstract void UpdateDataObject();

        protected override void InternalProcessRecord()
        {
            UpdateDataObject();
        }
    }

    public abstract class SPGetCmdletBase<TCmdletObject> : SPCmdlet
    {
        protected abstract IEnumerable<TCmdletObject> RetrieveDataObjects();

        protected override void InternalProcessRecord()
        {
            foreach (TCmdletObject dataObject in RetrieveDataObjects())
            {
                WriteResult(dataObject);
            }
        }
    }
}
