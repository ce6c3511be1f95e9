/*
 * Declares the WorkflowRunStatus enum type; its default value is zero.
 */
namespace NorraVio.Models;

public enum WorkflowRunStatus
{
}
