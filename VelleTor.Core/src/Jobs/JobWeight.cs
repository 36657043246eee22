/*
 * Gives each job a weight of Light or Heavy; an unset JobWeight defaults to Light because Light is
 * the zero value.
 */
namespace VelleTor.Core.Jobs;

public enum JobWeight
{
    Light,
    Heavy
}
