/*
 * Declares the SubmissionStatus enum type; its default value is zero.
 */
namespace NorraVio.Models;

public enum SubmissionStatus
{
}
