/*
 * Lists the four plan kinds; an unset PlanType reads as Free because Free is the zero value.
 */
namespace VelleTor.Core;

public enum PlanType
{
    Free,
    Backup,
    Analysis,
    Bundle
}
