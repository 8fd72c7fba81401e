/*
 * Declares the Enter-Login PowerShell cmdlet, which adds no members of its own to
 * AuthenticatableCmdletBase.
 */
using System.Management.Automation;
using DalroTo.Licensing.PowerShellModule.Cmdlet.Base;

namespace DalroTo.Licensing.PowerShellModule.Cmdlet
{
    [Cmdlet(VerbsCommon.Enter, "Login")]
    public class EnterLogin : AuthenticatableCmdletBase
    {
    }
}
