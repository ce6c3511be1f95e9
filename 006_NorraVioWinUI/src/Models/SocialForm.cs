/*
 * Social forms for lesson work, from individual work through group formats to homework.
 */
namespace NorraVio.WinUI.Models;

public enum SocialForm
{
    IndividualWork,
    PairWork,
    GroupWork,
    Plenary,
    Stations,
    RolePlay,
    Debate,
    Presentation,
    PeerFeedback,
    SelfCheck,
    Homework
}
