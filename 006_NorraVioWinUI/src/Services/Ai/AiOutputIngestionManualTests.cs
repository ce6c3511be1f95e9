/*
 * Feeds a fixed set of well-formed and malformed AI responses through one AiOutputIngestionService
 * and collects a readable message for every expectation that does not hold. RunAll builds each
 * case in turn: it passes a raw string and a task kind to Ingest<T>, then hands the result, or a
 * lambda that produces it, to one of five Expect helpers that append to a shared failures list.
 * Cases that call Ingest directly, outside ExpectNoThrow, let any exception escape RunAll and stop
 * the remaining cases. An empty returned list means every expectation held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>Manual regression subset for AI output ingestion and repair.</summary>
internal static class AiOutputIngestionManualTests
{
    /// <summary>
    /// Returns the collected failure messages in the order the cases run; an empty list means every
    /// case passed.
    /// </summary>
    public static IReadOnlyList<string> RunAll()
    {
        // A single service instance is reused for every case, so the cases run one after another
        // against the same object.
        var service = new AiOutputIngestionService();
        // Shared sink for all helpers; each Expect call adds at most one message, so several
        // messages can name the same case.
        var failures = new List<string>();

        // Baseline case with only three fields present; success is required, so ingestion must not
        // fail when the remaining material fields are absent.
        ExpectSuccess("Valid JSON", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"Task\",\"solution\":\"Answer\"}", AiTaskKind.MaterialDraft), failures);
        // The doubled backslashes make the JSON contain the escape sequence \n rather than a raw
        // newline, so this is valid JSON with every material field present and empty arrays.
        ExpectSuccess("Existing valid MaterialDraft JSON", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Comparison\",\"studentPage\":\"Comparison: A and B\\n\\n1. Criterion: Cause\\n   - A: ...\\n   - B: ...\",\"solution\":\"\",\"didacticRemarks\":\"\",\"teacherNotes\":\"\",\"vocabulary\":[],\"warnings\":[]}", AiTaskKind.MaterialDraft), failures);
        // The result is kept in a variable so that success and the trailing-text repair action can
        // both be checked against the same ingestion.
        var latinAcIWithTrailingProse = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"AcI\",\n  \"studentPage\": \"Der AcI ist eine lateinische Konstruktion.\",\n  \"solution\": \"\",\n  \"didacticRemarks\": \"\",\n  \"teacherNotes\": \"\",\n  \"vocabulary\": [],\n  \"warnings\": []\n}\nPlease note: this is extra provider prose.", AiTaskKind.MaterialDraft);
        ExpectSuccess("Latin AcI JSON followed by prose beginning with P", latinAcIWithTrailingProse, failures);
        ExpectRepairAction("Latin AcI JSON followed by prose beginning with P", latinAcIWithTrailingProse, "TrailingTextAfterJsonTrimmed=true", failures);
        // Here the unquoted words sit inside the object, right after a string value and with no
        // comma. Only a non-null result and the recorded unrepairable marker are required; Success
        // itself is not checked.
        var latinAcIMissingCommaBeforePleaseNote = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"AcI\",\n  \"studentPage\": \"Der AcI ist ...\" Please note ...\n}", AiTaskKind.MaterialDraft);
        ExpectNoThrowResult("Latin AcI invalid text after JSON value", latinAcIMissingCommaBeforePleaseNote, failures);
        ExpectRepairAction("Latin AcI invalid text after JSON value", latinAcIMissingCommaBeforePleaseNote, "InvalidTextAfterJsonValueUnrepairable=true", failures);
        // HTML markup inside string values is only required not to throw; the parsed content is
        // not inspected.
        ExpectNoThrow("HTML-rich explanation output", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"AcI\",\"studentPage\":\"<h2>AcI</h2><p>Der AcI erklaert einen Satzinhalt.</p><ul><li><strong>Beispiel:</strong> Marcus venire putat.</li></ul>\",\"solution\":\"\",\"didacticRemarks\":\"\",\"teacherNotes\":\"\",\"vocabulary\":[],\"warnings\":[]}", AiTaskKind.MaterialDraft), failures);
        // Title arrives as an array, studentPage as an object, and vocabulary and warnings as
        // plain strings, so one input exercises all three coercion directions checked below.
        var explanationArrayTypeMismatches = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": [\"AcI\", \"Erklaerung\"],\n  \"studentPage\": {\"Regel\": \"Der AcI steht nach Verben des Sagens, Denkens und Wahrnehmens.\"},\n  \"solution\": \"\",\n  \"didacticRemarks\": \"\",\n  \"teacherNotes\": \"\",\n  \"vocabulary\": \"AcI; Infinitiv; Akkusativ\",\n  \"warnings\": \"Beispiele pruefen\"\n}", AiTaskKind.MaterialDraft);
        ExpectSuccess("Array/object type mismatch for material fields", explanationArrayTypeMismatches, failures);
        // Each of the three checks is a case-insensitive substring match, so extra detail after
        // the action name in the recorded text still passes.
        ExpectRepairAction("Array/object type mismatch for material fields", explanationArrayTypeMismatches, "CoercedStringFieldFromArray", failures);
        ExpectRepairAction("Array/object type mismatch for material fields", explanationArrayTypeMismatches, "CoercedStringFieldFromObject", failures);
        ExpectRepairAction("Array/object type mismatch for material fields", explanationArrayTypeMismatches, "CoercedArrayFieldFromString", failures);
        // The object is wrapped in a json-tagged Markdown code fence and must still parse.
        ExpectSuccess("Markdown fenced JSON", service.Ingest<AiStructuredMaterialOutput>("```json\n{\"title\":\"A\",\"studentPage\":\"Task\",\"solution\":\"Answer\"}\n```", AiTaskKind.MaterialDraft), failures);
        // Prose both before and after the object; success requires the object to be located inside
        // the surrounding text.
        ExpectSuccess("Commentary around JSON", service.Ingest<AiStructuredMaterialOutput>("Here is the JSON: {\"title\":\"A\",\"studentPage\":\"Task\",\"solution\":\"Answer\"} Thanks.", AiTaskKind.MaterialDraft), failures);
        // The C# escape puts a literal newline character inside the JSON string, which strict JSON
        // rejects, so success here depends on the service repairing raw control characters.
        ExpectSuccess("Raw newline inside string", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"Line 1\nLine 2\",\"solution\":\"Answer\"}", AiTaskKind.MaterialDraft), failures);
        // The next two cases use multi-line list layouts with raw newlines and only require that
        // ingestion does not throw.
        ExpectNoThrow("Comparison raw newline inside studentPage string", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Comparison\",\"studentPage\":\"Criterion 1:\n\n* A: ...\n* B: ...\",\"solution\":\"\",\"didacticRemarks\":\"\",\"teacherNotes\":\"\",\"vocabulary\":[],\"warnings\":[]}", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Comparison line-based table raw newlines", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Comparison Table\",\"studentPage\":\"Comparison: A and B\n\n1. Criterion: Political goals\n   * A: ...\n   * B: ...\n\n2. Criterion: Consequences\n   * A: ...\n   * B: ...\",\"solution\":\"\",\"vocabulary\":[],\"warnings\":[]}", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("HTML markdown material output no crash", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Explanation\",\"studentPage\":\"<h2>What is it?</h2><p>walk $ ightarrow$ walked</p><ul><li><strong>Rule</strong></li></ul>\",\"solution\":\"\",\"vocabulary\":[],\"warnings\":[]}", AiTaskKind.MaterialDraft), failures);
        // Same raw control-character repair, now with a carriage return plus line feed pair and,
        // in the following case, a raw tab.
        ExpectSuccess("Raw CRLF inside string", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"Line 1\r\nLine 2\",\"solution\":\"Answer\"}", AiTaskKind.MaterialDraft), failures);
        ExpectSuccess("Raw tab inside string", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"Line\t1\",\"solution\":\"Answer\"}", AiTaskKind.MaterialDraft), failures);
        // After C# unescaping the JSON text reads C:\local\task, where \l is not a legal JSON
        // escape while \t is; success requires the illegal one to be repaired without breaking the
        // legal one.
        ExpectSuccess("Invalid escape", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"C:\\local\\task\",\"solution\":\"Answer\"}", AiTaskKind.MaterialDraft), failures);
        // Backslash before underscore is another illegal JSON escape, as are backslash before
        // asterisk, underscore and hash in the next case.
        ExpectSuccess("Invalid underscore escape", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"Nom: \\________\",\"solution\":\"\"}", AiTaskKind.MaterialDraft), failures);
        ExpectSuccess("Invalid markdown escapes", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"\\* consigne \\_ reponse \\# titre\",\"solution\":\"\"}", AiTaskKind.MaterialDraft), failures);
        // Guards against over-repair: \n, \" and \\ are all legal escapes and must still parse
        // after the escape repair runs.
        ExpectSuccess("Valid escapes remain valid", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"Line 1\\nLine 2 \\\"quote\\\"\",\"solution\":\"C:\\\\Users\\\\Test\"}", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Invalid unicode escape", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"\\u12\"}", AiTaskKind.MaterialDraft), failures);
        // A comma just before the closing brace must be tolerated with a successful parse.
        ExpectSuccess("Trailing comma", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"Task\",\"solution\":\"Answer\",}", AiTaskKind.MaterialDraft), failures);
        // The truncation cases from here on cut the output at different points (missing brace,
        // open array, open string) and only require Ingest not to throw.
        ExpectNoThrow("Truncated JSON", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"A\",\"studentPage\":\"Task\",\"solution\":\"Answer\"", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Open object", () => service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"A\",\n  \"solution\": \"B\"\n", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Open array", () => service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"vocabulary\": [\"a\", \"b\"\n", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Open nested array after material fields", () => service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"A\",\n  \"solution\": \"B\",\n  \"vocabulary\": [\n    \"un\",\n    \"deux\"\n  \n", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Open material object at parser depth", () => service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"A\",\n  \"solution\": \"B\",\n  \"warnings\": []\n", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Open string", () => service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"Line one\n", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Truncated note-taking open string", () => service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"Écoute et complète le tableau.\nNom: ________\nA. Jean se lève\n", AiTaskKind.MaterialDraft), failures);
        // Builds a 2000-character run before the truncated tail so the open-string handling is
        // exercised on a long value.
        ExpectNoThrow("Giant studentPage truncated string", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"" + new string('A', 2000) + "\nNom: ________\nTransport: ________", AiTaskKind.MaterialDraft), failures);
        // These two truncated strings end after escaped pipes and underscores, so the cut falls
        // right after escape sequences.
        ExpectNoThrow("Open string after table pipes", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"| Nom | Heure |\\n| Jean | ________ |", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Open string after escaped underscores", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"Nom: \\_______\\nHeure: \\_______", AiTaskKind.MaterialDraft), failures);
        // Prose before an unterminated object and more prose after it, combining extraction and
        // truncation.
        ExpectNoThrow("Unterminated object after fields and commentary", () => service.Ingest<AiStructuredMaterialOutput>("Draft follows:\n{\"title\":\"Test\",\"studentPage\":\"A\",\"solution\":\"B\"\nCommentary after truncation", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Vrai/Faux malformed open object", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Vrai/Faux\",\"studentPage\":\"1. Jean va au college. Vrai / Faux\",\"solution\":\"1. Vrai\"\n", AiTaskKind.MaterialDraft), failures);
        // Plain prose with no braces at all must produce Success == false; ExpectFailure does not
        // look at Value or the failure kind.
        ExpectFailure("Pure non-JSON text", service.Ingest<AiStructuredMaterialOutput>("This is plain prose without an object.", AiTaskKind.MaterialDraft), failures);
        ExpectSuccess("French accents and guillemets", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"\\u00c9coute\",\"studentPage\":\"Lisez \\u00ab Bonjour l'\\u00e9cole \\u00bb et r\\u00e9pondez.\",\"solution\":\"C'est correct.\"}", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Listening MC malformed output", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Listening\",\"studentPage\":\"1. What do you hear?\nA) oui\nB) non\",\"solution\":\"1. A\"", AiTaskKind.MaterialDraft), failures);
        // Combines a code fence, a raw newline in a string and a comma followed by a closing
        // bracket that matches nothing.
        ExpectNoThrow("Repair output malformed", () => service.Ingest<AiStructuredMaterialOutput>("```json\n{\"studentPage\":\"Repair\nstill bad\", \"solution\":\"A\",]\n```", AiTaskKind.MaterialDraft), failures);
        // A complete object followed by a stray ] (here) or a stray } (next case) must still
        // succeed, so the extra closer has to be ignored.
        ExpectSuccess("Extra unmatched closing bracket", service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"A\",\n  \"solution\": \"\",\n  \"didacticRemarks\": \"\",\n  \"teacherNotes\": \"\",\n  \"vocabulary\": [],\n  \"warnings\": []\n}\n]", AiTaskKind.MaterialDraft), failures);
        ExpectSuccess("Extra unmatched closing brace", service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"A\",\n  \"solution\": \"\",\n  \"didacticRemarks\": \"\",\n  \"teacherNotes\": \"\",\n  \"vocabulary\": [],\n  \"warnings\": []\n}\n}", AiTaskKind.MaterialDraft), failures);
        // teacherNotes is a string field in the material output but arrives as an array; the
        // checks below require both items in the joined text.
        var materialWithStringArrayField = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"...\",\n  \"solution\": \"...\",\n  \"didacticRemarks\": \"\",\n  \"teacherNotes\": [\"note one\", \"note two\"],\n  \"vocabulary\": [],\n  \"warnings\": []\n}", AiTaskKind.MaterialDraft);
        ExpectSuccess("Material string field array coercion", materialWithStringArrayField, failures);
        // The null-conditional chain yields null when Value or TeacherNotes is null, and null !=
        // true records a failure; when this first test passes, Value is known to be non-null, so
        // the plain dereference on the next line cannot throw.
        if (materialWithStringArrayField.Value?.TeacherNotes?.Contains("note one", StringComparison.OrdinalIgnoreCase) != true ||
            !materialWithStringArrayField.Value.TeacherNotes.Contains("note two", StringComparison.OrdinalIgnoreCase) ||
            !materialWithStringArrayField.RepairActions.Any(action => action.Contains("CoercedStringFieldFromArray", StringComparison.OrdinalIgnoreCase)))
        {
            failures.Add("Material string field array coercion: expected teacherNotes array to be joined and repair action recorded.");
        }
        // Unquoted text on its own line after a value; only a non-null result and the
        // schema-normalization failure action are required.
        var malformedScannerBreak = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"studentPage\": \"Text\"\n  Unexpected text\n}", AiTaskKind.MaterialDraft);
        ExpectNoThrowResult("Malformed JSON extra raw text after value", malformedScannerBreak, failures);
        ExpectRepairAction("Malformed JSON extra raw text after value", malformedScannerBreak, "MaterialDraftSchemaNormalizationFailed", failures);
        // Same break, but after an array-valued teacherNotes, so the unquoted text stops
        // normalization before that array could be coerced; only the normalization failure action
        // is checked.
        var malformedNormalizationScannerBreak = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Test\",\n  \"teacherNotes\": [\"note one\", \"note two\"]\n  Unquoted scanner-breaking text\n}", AiTaskKind.MaterialDraft);
        ExpectNoThrowResult("Malformed JSON normalization fails before coercion", malformedNormalizationScannerBreak, failures);
        ExpectRepairAction("Malformed JSON normalization fails before coercion", malformedNormalizationScannerBreak, "MaterialDraftSchemaNormalizationFailed", failures);
        // Realistic local-model output with a lead-in line and a comment inside the object; only
        // no-throw is required.
        ExpectNoThrow("Realistic malformed gap-fill local LLM output", () => service.Ingest<AiStructuredMaterialOutput>("Voici le brouillon:\n{\n  \"title\": \"Napoleon - Lueckentext\",\n  \"studentPage\": \"Complete les phrases.\\n1. Napoleon _____ en Corse.\\n2. Il _____ empereur.\",\n  \"solution\": \"1. nait\\n2. devient\"\n  Un commentaire non JSON apres le champ solution\n}", AiTaskKind.MaterialDraft), failures);
        // Inside the studentPage object one entry is a bare quoted name with no colon or value;
        // success requires that dangling name to be removed before the normalization parse, and
        // the action text must show it.
        var malformedSourceProfileFieldComma = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Source Profile\",\n  \"studentPage\": {\n    \"Source Profile\": \"A source\",\n    \"1. Type of source\",\n    \"2. Author / creator\": \"not stated in the source\"\n  },\n  \"solution\": \"\",\n  \"vocabulary\": [],\n  \"warnings\": []\n}", AiTaskKind.MaterialDraft);
        ExpectSuccess("Source Profile malformed object field name comma", malformedSourceProfileFieldComma, failures);
        ExpectRepairAction("Source Profile malformed object field name comma", malformedSourceProfileFieldComma, "RemovedDanglingJsonPropertyNameBeforeSchemaNormalizationParse", failures);
        // After the studentPage string closes, unquoted words follow before the comma; the result
        // must exist and carry the unrepairable marker, but success is not required.
        var causeEffectMalformedTextAfterValue = service.Ingest<AiStructuredMaterialOutput>("{\n  \"title\": \"Cause-Effect Chain\",\n  \"studentPage\": \"Cause: The source describes a shortage.\\nEffect: Prices rise.\" plus a short explanatory note,\n  \"solution\": \"\",\n  \"didacticRemarks\": \"\",\n  \"teacherNotes\": \"\",\n  \"vocabulary\": [],\n  \"warnings\": []\n}", AiTaskKind.MaterialDraft);
        ExpectNoThrowResult("Cause-Effect malformed source text after value", causeEffectMalformedTextAfterValue, failures);
        ExpectRepairAction("Cause-Effect malformed source text after value", causeEffectMalformedTextAfterValue, "InvalidTextAfterJsonValueUnrepairable=true", failures);
        // A ] inside a string value must not be treated as structural, so the parse must still
        // succeed.
        ExpectSuccess("Closing bracket inside string", service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"Choisis ] la bonne reponse\",\"solution\":\"\"}", AiTaskKind.MaterialDraft), failures);
        // The next two cases put a stray ] after an otherwise complete object and only require no
        // exception.
        ExpectNoThrow("Malformed repair output with trailing bracket", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Test\",\"studentPage\":\"A\",\"solution\":\"B\"}\n]", AiTaskKind.MaterialDraft), failures);
        ExpectNoThrow("Mixed listening repair output malformed trailing bracket", () => service.Ingest<AiStructuredMaterialOutput>("{\"title\":\"Ecoute\",\"studentPage\":\"Section A: Comprehension globale\\n1. Qui parle ?\",\"solution\":\"1. Margo et Jean\",\"warnings\":[]}\n]", AiTaskKind.MaterialDraft), failures);
        // Worksheet output with a bare materialReference name just before the section's closing
        // brace; success and the generic dangling-name repair action are both required.
        var mixedWorksheetDanglingMaterialReference = service.Ingest<AiStructuredWorksheetOutput>("{\n  \"title\": \"Mixed worksheet\",\n  \"worksheetType\": \"Worksheet\",\n  \"instructions\": \"Complete the sections.\",\n  \"sections\": [\n    {\n      \"sectionType\": \"Multiple Choice\",\n      \"title\": \"Part A\",\n      \"instructions\": \"Choose the correct answer.\",\n      \"content\": \"\",\n      \"points\": 5,\n      \"solution\": \"\",\n      \"materialReference\"\n    }\n  ],\n  \"solution\": \"\",\n  \"teacherNotes\": \"\",\n  \"warnings\": []\n}", AiTaskKind.WorksheetDraft);
        ExpectSuccess("Worksheet dangling materialReference property name", mixedWorksheetDanglingMaterialReference, failures);
        ExpectRepairAction("Worksheet dangling materialReference property name", mixedWorksheetDanglingMaterialReference, "Removed dangling JSON property names", failures);
        // Same dangling-name repair, but the bare name sits between two complete fields rather
        // than at the end of the object.
        var mixedWorksheetDanglingDesignatedMaterialType = service.Ingest<AiStructuredWorksheetOutput>("{\n  \"title\": \"Designated types worksheet\",\n  \"worksheetType\": \"Worksheet\",\n  \"instructions\": \"Complete the sections.\",\n  \"sections\": [\n    {\n      \"sectionType\": \"Source Analysis\",\n      \"title\": \"Part A\",\n      \"designatedMaterialType\",\n      \"instructions\": \"Analyze the source.\",\n      \"content\": \"\",\n      \"points\": 5,\n      \"solution\": \"\",\n      \"materialReference\": \"mat-1\",\n      \"materialItemLimit\": 2,\n      \"materialItemSelection\": \"1-2\"\n    }\n  ],\n  \"solution\": \"\",\n  \"teacherNotes\": \"\",\n  \"warnings\": []\n}", AiTaskKind.WorksheetDraft);
        ExpectSuccess("Worksheet dangling designated material type between fields", mixedWorksheetDanglingDesignatedMaterialType, failures);
        ExpectRepairAction("Worksheet dangling designated material type between fields", mixedWorksheetDanglingDesignatedMaterialType, "Removed dangling JSON property names", failures);
        // The fifth section has content as an object and points and materialItemLimit as quoted
        // numbers; the other sections are well formed.
        var mixedWorksheetMalformedSectionContent = service.Ingest<AiStructuredWorksheetOutput>("{\n  \"title\": \"Designated material worksheet\",\n  \"worksheetType\": \"Worksheet\",\n  \"instructions\": \"Complete the sections.\",\n  \"sections\": [\n    {\"sectionType\":\"Text\",\"title\":\"Intro\",\"instructions\":\"\",\"content\":\"Read first.\",\"points\":0,\"solution\":\"\",\"materialReference\":\"\",\"materialItemLimit\":0,\"materialItemSelection\":\"\"},\n    {\"sectionType\":\"Multiple Choice\",\"title\":\"A\",\"instructions\":\"\",\"content\":\"Question A\",\"points\":3,\"solution\":\"\",\"materialReference\":\"\",\"materialItemLimit\":0,\"materialItemSelection\":\"\"},\n    {\"sectionType\":\"Matching\",\"title\":\"B\",\"instructions\":\"\",\"content\":\"Question B\",\"points\":3,\"solution\":\"\",\"materialReference\":\"\",\"materialItemLimit\":0,\"materialItemSelection\":\"\"},\n    {\"sectionType\":\"True/False\",\"title\":\"C\",\"instructions\":\"\",\"content\":\"Question C\",\"points\":3,\"solution\":\"\",\"materialReference\":\"\",\"materialItemLimit\":0,\"materialItemSelection\":\"\"},\n    {\n      \"sectionType\": \"Source Analysis\",\n      \"title\": \"D\",\n      \"instructions\": \"Use the source.\",\n      \"content\": {\n        \"source\": \"Short source excerpt\",\n        \"tasks\": [\"Find the claim.\", \"Explain the evidence.\"]\n      },\n      \"points\": \"5\",\n      \"solution\": \"\",\n      \"materialReference\": \"mat-1\",\n      \"materialItemLimit\": \"2\",\n      \"materialItemSelection\": \"1-2\"\n    }\n  ],\n  \"solution\": \"\",\n  \"teacherNotes\": \"\",\n  \"warnings\": []\n}", AiTaskKind.WorksheetDraft);
        ExpectSuccess("Worksheet section content object coercion", mixedWorksheetMalformedSectionContent, failures);
        // sections[4] is zero-based, so the expected action names the fifth section; the check is
        // a substring match on the text up to the field name.
        ExpectRepairAction("Worksheet section content object coercion", mixedWorksheetMalformedSectionContent, "CoercedWorksheetStringField(CoercedFieldName=sections[4].content", failures);
        // If Value is null, the lifted comparison null <= 4 is false, and the second test then
        // gives null != true, so a failure is still recorded. A count of 4 or less short-circuits
        // before Sections[4] is indexed.
        if (mixedWorksheetMalformedSectionContent.Value?.Sections.Count <= 4 ||
            mixedWorksheetMalformedSectionContent.Value?.Sections[4].Content?.Contains("source", StringComparison.OrdinalIgnoreCase) != true)
        {
            failures.Add("Worksheet section content object coercion: expected section 4 content to be flattened into text.");
        }
        // Uses a different output type and task kind: a truncated feedback object with a raw
        // newline and a trailing comma, checked only for no-throw.
        ExpectNoThrow("Student-data malformed output", () => service.Ingest<AiStructuredStudentWorkFeedbackOutput>("{\"summary\":\"Draft\nfeedback\", \"strengths\":[\"clear\"],", AiTaskKind.StudentWorkFeedbackDraft), failures);

        return failures;
    }

    /// <summary>
    /// Requires both the Success flag and a non-null Value; the message includes the failure kind
    /// and technical error for diagnosis.
    /// </summary>
    private static void ExpectSuccess<T>(string name, AiOutputIngestionResult<T> result, List<string> failures)
    {
        if (!result.Success || result.Value is null)
        {
            failures.Add($"{name}: expected success but got {result.OutputIngestionFailureKind} / {result.TechnicalError}");
        }
    }

    /// <summary>
    /// Only Success is checked, so a failed result that still carries a partial Value counts as the
    /// expected failure.
    /// </summary>
    private static void ExpectFailure<T>(string name, AiOutputIngestionResult<T> result, List<string> failures)
    {
        if (result.Success)
        {
            failures.Add($"{name}: expected structured failure but parsed successfully.");
        }
    }

    /// <summary>
    /// Only the null check is made; the no-throw part depends on the Ingest call made by the
    /// caller, so an exception there escapes RunAll instead of being recorded.
    /// </summary>
    private static void ExpectNoThrowResult<T>(string name, AiOutputIngestionResult<T>? result, List<string> failures)
    {
        if (result is null)
        {
            failures.Add($"{name}: expected structured result but got null.");
        }
    }

    /// <summary>
    /// Passes when any recorded action contains expectedAction ignoring case. An empty action list
    /// always fails, and a short expected string can match longer action texts.
    /// </summary>
    private static void ExpectRepairAction<T>(string name, AiOutputIngestionResult<T> result, string expectedAction, List<string> failures)
    {
        if (!result.RepairActions.Any(action => action.Contains(expectedAction, StringComparison.OrdinalIgnoreCase)))
        {
            failures.Add($"{name}: expected repair action containing {expectedAction}.");
        }
    }

    /// <summary>
    /// Runs the ingestion inside the try and discards its result, so a failed parse still passes;
    /// only an exception is recorded, with its type name and message.
    /// </summary>
    private static void ExpectNoThrow<T>(string name, Func<AiOutputIngestionResult<T>> action, List<string> failures)
    {
        try
        {
            _ = action();
        }
        catch (Exception exception)
        {
            failures.Add($"{name}: threw {exception.GetType().Name}: {exception.Message}");
        }
    }
}
