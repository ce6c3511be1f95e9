/*
 * Status of a plan: Draft, the zero default, or Archived.
 */
namespace NorraVio.Models;

public enum PlanStatus
{
    Draft,
    Archived
}
