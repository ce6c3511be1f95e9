namespace NorraVio.WinUI.Models;

public enum SocialForm
{
    Debate,
    GroupWork,
    Homework,
    IndividualWork,
    PairWork,
    PeerFeedback,
    Plenary,
    Presentation,
    RolePlay,
    SelfCheck,
    Stations
}
