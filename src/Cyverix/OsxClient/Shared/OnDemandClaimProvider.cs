/*
 * Reports running processes by command name, taking the output of ps axco command and splitting it
 * into one list entry per line.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Utility;

namespace Cyverix.OsxClient.Shared
{
    public class OnDemandClaimProvider : DefaultOnDemandClaimProvider
    {
        public override ComparableList ProcessList()
        {
            return new ComparableList(new System.Collections.Generic.List<string>(ConsoleExecutor
                .Execute("ps", "axco command").Split(System.Environment.NewLine.ToCharArray())));
        }
    }
}
