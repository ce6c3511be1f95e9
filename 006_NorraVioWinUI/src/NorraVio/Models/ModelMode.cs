/*
 * Declares the ModelMode enum type; its default value is zero.
 */
namespace NorraVio.Models;

public enum ModelMode
{
}
