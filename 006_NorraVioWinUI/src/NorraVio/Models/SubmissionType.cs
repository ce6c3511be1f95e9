/*
 * Declares the SubmissionType enum type; its default value is zero.
 */
namespace NorraVio.Models;

public enum SubmissionType
{
}
