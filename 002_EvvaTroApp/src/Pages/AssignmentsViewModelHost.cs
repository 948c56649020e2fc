using System.Threading.Tasks;
using EvvaTro.Core.Assignments;
using EvvaTro.Soltedex;

namespace EvvaTro.App.Pages;

/// <summary>
/// Действия над поручением: принять, отклонить с причиной, завершить с примечанием,
/// отозвать с причиной и открыть связанный объект.
/// </summary>
internal interface AssignmentsViewModelHost
{
    /// <summary>
    /// Accept and open take only the item; reject and revoke take a reason, and complete takes a
    /// note, as its text.
    /// </summary>
    Task AcceptAsync(AssignmentItem item);
    Task RejectAsync(AssignmentItem item, string reason);
    Task CompleteAsync(AssignmentItem item, string note);
    Task RevokeAsync(AssignmentItem item, string reason);
    Task OpenTargetAsync(AssignmentItem item);
}
