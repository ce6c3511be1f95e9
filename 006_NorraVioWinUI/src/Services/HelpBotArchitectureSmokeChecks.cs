/*
 * Exercises the help bot components together with a synthetic settings-page context. The sanitizer
 * output feeds the search, so sanitizing must come first. Each check throws
 * InvalidOperationException with its own message on the first failure, and full success returns a
 * single summary line.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class HelpBotArchitectureSmokeChecks
{
    public static IReadOnlyList<string> Run(IHelpContextSanitizer sanitizer,IHelpDocumentationRepository repository,IHelpSearchService search,IErrorHelpCatalog errors)
    {
        // The input deliberately holds a "password" entry and a path under C:\Users, which the
        // next checks expect to be removed and masked.
        var context=sanitizer.Sanitize(new HelpContext{PageId="settings",RuntimeState="NotConfigured",VisibleErrors=[new HelpVisibleError("MODEL_RUNTIME_NOT_CONFIGURED","error")],AvailableActions=[new HelpAvailableAction("test_runtime","Test runtime",true)],SafeValues=new Dictionary<string, string>(){["modelPath"]=@"C:\Users\Private\Models\model.gguf",["password"]="must-disappear"}});
        Require(!context.SafeValues.ContainsKey("password"),"Secrets must be removed.");Require(context.SafeValues["modelPath"].StartsWith(@"<UserProfile>\", StringComparison.Ordinal),"User paths must be masked.");
        // Requires at least 49 articles, and article ids must stay unique when compared
        // case-insensitively.
        var articles=repository.GetArticles();Require(articles.Count>=49,"Per-window documentation coverage is incomplete.");Require(articles.Select(a=>a.Descriptor.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()==articles.Count,"Article IDs must be unique.");
        // The top of at most three results must carry the context's error code, and one of them
        // must be the "window-settings" article for the current page.
        var results=search.Search("Why is the runtime not configured?",context,3);Require(results.Count>0&&results[0].Article.Descriptor.ErrorCodes.Contains("MODEL_RUNTIME_NOT_CONFIGURED"),"Exact error/page search weighting failed.");Require(results.Any(r=>r.Article.Descriptor.Id=="window-settings"),"Current-window documentation must be read for contextual answers.");
        Require(errors.Find("MODEL_RUNTIME_NOT_CONFIGURED") is not null,"Required error catalog entry is missing.");
        return["HelpBot sanitizer, documentation coverage, weighted search, and error catalog checks passed."];
    }
    private static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
}
