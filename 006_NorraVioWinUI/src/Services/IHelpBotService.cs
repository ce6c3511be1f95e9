/*
 * Opens help sessions per page, plain or Tia, answers questions within a session asynchronously,
 * closes sessions and reports a documentation version.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IHelpBotService
{
    string DocumentationVersion { get; }
    HelpSession OpenSession(string pageId);
    HelpSession OpenTiaSession(string pageId);
    void CloseSession(HelpSession session);
    Task<HelpBotAnswer> AskAsync(HelpSession session, string question, CancellationToken cancellationToken);
}
