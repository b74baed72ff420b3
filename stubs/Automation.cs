// Stand-in for PowerShell's System.Management.Automation (PowerShell cannot run here): the cmdlet base and the
// attributes that the parts' cmdlets use. A cmdlet runs by Invoke(), which returns the objects that it wrote,
// as a PowerShell host collects them; binding parameters is the host's part.
using System.Collections;
using System.Collections.Generic;

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        private List<object> output = new List<object>();

        public IEnumerable Invoke()
        {
            output = new List<object>();
            ProcessRecord();
            return output;
        }

        protected virtual void ProcessRecord()
        {
        }

        public void WriteObject(object sendToPipeline)
        {
            output.Add(sendToPipeline);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }

        public string NounName { get; private set; }

        public bool SupportsShouldProcess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }

        public string HelpMessage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ValidateNotNullOrEmptyAttribute : Attribute
    {
    }

    public static class VerbsCommon
    {
        public const string Add = "Add";
        public const string Get = "Get";
        public const string Remove = "Remove";
        public const string Set = "Set";
    }

    public static class VerbsData
    {
        public const string Update = "Update";
    }

    public static class VerbsLifecycle
    {
        public const string Start = "Start";
    }

    public enum ErrorCategory
    {
        NotSpecified,
        ResourceUnavailable
    }
}
