/*
 * Classifies teaching materials into activity intents (reading comprehension, gap-fill, timeline
 * and so on), each with a confidence from 0 to 100 and a short reason, by substring search over
 * accent-stripped, lower-cased text. InferActivityIntents scores one material from its metadata
 * and excerpts. ExtractRequestedActivityIntents reads free request text for the activities a
 * teacher asked for. SuggestMatches pairs each requested intent with the descriptor whose intent
 * list supports it best, and records a missing entry where none does. All of them share the Add
 * helper, which keeps only the highest-scoring entry per intent id, and NormalizeForSearch, which
 * both the searched text and every keyword pass through. The only shared state is the read-only
 * DisplayNames table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Materials;

/// <summary>
/// Holds no instance state, so one instance can serve any number of calls; every result is built
/// from the arguments and the static label table.
/// </summary>
public sealed class MaterialActivityIntentService
{
    /// <summary>
    /// Maps intent ids to the labels stored on each intent, with case-insensitive lookup. Ids
    /// absent from the table keep the id itself as their label through GetDisplayName. The labels
    /// also break confidence ties when results are sorted, so renaming one can change result order.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DisplayNames =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["ReadingComprehension"] = "Reading comprehension",
            ["ListeningComprehension"] = "Listening comprehension",
            ["GrammarPractice"] = "Grammar practice",
            ["VocabularyPractice"] = "Vocabulary practice",
            ["WritingTask"] = "Writing task",
            ["SpeakingPrompt"] = "Speaking prompt",
            ["DiscussionPrompt"] = "Discussion prompt",
            ["TextProduction"] = "Text production",
            ["QuestionsToText"] = "Questions to text",
            ["MultipleChoice"] = "Multiple choice",
            ["FillInTheGap"] = "Fill-in-the-gap",
            ["Matching"] = "Matching",
            ["TrueFalse"] = "True/false",
            ["ShortAnswer"] = "Short answer",
            ["OpenQuestions"] = "Open questions",
            ["WhoSaysWhat"] = "Who says what",
            ["Sequencing"] = "Sequencing",
            ["NoteTakingTable"] = "Note-taking table",
            ["Explanation"] = "Explanation",
            ["NotebookEntry"] = "Notebook entry",
            ["BoardPlan"] = "Board plan",
            ["Timeline"] = "Timeline",
            ["ComparisonTable"] = "Comparison table",
            ["SourceProfile"] = "Source profile",
            ["CauseEffectChain"] = "Cause-effect chain",
            ["ThesisEvidenceExplanation"] = "Thesis-evidence-explanation",
            ["GraduatedHints"] = "Graduated hints",
            ["ThreeLevelVersion"] = "Three-level version",
            ["Summary"] = "Summary",
            ["WorksheetSectionCandidate"] = "Ready worksheet section",
            ["SourceText"] = "Source text",
            ["TranscriptOrDialogue"] = "Transcript/dialogue",
            ["GrammarReference"] = "Grammar reference",
            ["VocabularyReference"] = "Vocabulary reference",
            ["EvaluationRubric"] = "Evaluation rubric",
            ["TeacherNote"] = "Teacher note",
            ["Unknown"] = "Unknown"
        };

    /// <summary>
    /// Runs a fixed series of keyword rules, and each rule that fires adds one or more intents at
    /// fixed confidences. Add keeps the maximum per id, so overlapping rules raise a score but
    /// never lower it. For example, the title "listening comprehension dialogue" first gives
    /// ListeningComprehension 100, WorksheetSectionCandidate 100, TranscriptOrDialogue 80 and
    /// SourceText 60. The later dialogue rule then lifts TranscriptOrDialogue to 90, leaves
    /// ListeningComprehension at 100 and adds ReadingComprehension at 55. The result is at most
    /// eight intents, ordered by confidence and then by label.
    /// </summary>
    public IReadOnlyList<MaterialActivityIntent> InferActivityIntents(MaterialActivityIntentInferenceInput input)
    {
        // Keyed case-insensitively by intent id, so each id appears at most once and Add can
        // compare a new score against the stored one.
        var intents = new Dictionary<string, MaterialActivityIntent>(System.StringComparer.OrdinalIgnoreCase);
        var title = NormalizeForSearch(input.Title);
        // The two type fields are searched together; only the solution rule below looks at this
        // string on its own.
        var type = NormalizeForSearch(input.MaterialType + " " + input.StudioMaterialType);
        // Role, source kind and scope together form the context string that the teacher-note rule
        // checks.
        var role = NormalizeForSearch(input.RoleHint + " " + input.SourceKind + " " + input.SourceScope);
        var studentExcerpt = NormalizeForSearch(input.StudentExcerpt);
        var vocabularyExcerpt = NormalizeForSearch(input.VocabularyExcerpt);
        // Metadata leaves out the excerpts, so the format rules below react only to title, type,
        // role and file name, not to words inside the material's content.
        var metadata = JoinSearch(title, type, role, NormalizeForSearch(input.FileName));
        // The broader text adds the student and vocabulary excerpts; the content-signal rules
        // further down search this string.
        var text = JoinSearch(metadata, studentExcerpt, vocabularyExcerpt);

        // Matching is by substring after normalization, so a keyword fires anywhere inside a
        // longer word. Keywords with accents or non-Latin script are normalized the same way as
        // the metadata before comparison.
        if (ContainsAny(metadata, "multiple-choice", "multiple choice", "multiplechoice", "mcq",
            "choix multiple", "opcion multiple", "seleccion multiple", "scelta multipla", "multipla escolha",
            "wybor wielokrotny", "test wyboru", "vyber z moznosti",
            "多项选择", "选择题", "選択問題", "多肢選択"))
        {
            // Each explicit generated-format rule also marks the material as a worksheet section
            // at full confidence.
            Add(intents, "WorksheetSectionCandidate", 100, "generated multiple-choice material");
            Add(intents, "MultipleChoice", 100, "multiple-choice metadata");
        }

        if (ContainsAny(metadata, "fill-in-the-gap", "fill in the gap", "lueckentext", "luckentext", "gap-fill", "gap fill",
            "texte a trous", "completer les blancs", "rellenar huecos", "completar huecos", "riempimento",
            "preencher lacunas", "uzupelnij luki", "doplnte mezery", "填空", "穴埋め"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated fill-in-the-gap material");
            Add(intents, "FillInTheGap", 100, "fill-in-the-gap metadata");
            // Secondary intents get lower fixed scores, so an explicit rule for that intent
            // elsewhere still outranks them.
            Add(intents, "GrammarPractice", 80, "gap-fill exercise can support grammar practice");
        }

        if (ContainsAny(metadata, "matching", "zuordnung", "match pairs", "matching task",
            "appariement", "associer", "relier", "emparejar", "relacionar", "abbinamento", "collega", "correspondencia",
            "dopasowanie", "polacz", "prirazovani", "spoj", "匹配", "连线", "マッチング", "対応"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated matching material");
            Add(intents, "Matching", 100, "matching metadata");
        }

        if (ContainsAny(metadata, "true-false", "true false", "vrai-faux", "vrai faux", "richtig-falsch", "richtig falsch",
            "true-false-not-in-text", "verdadero falso", "vero falso", "verdadeiro falso", "prawda falsz", "prawda/fałsz", "pravda nepravda",
            "正确 错误", "正误", "正誤"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated true/false material");
            Add(intents, "TrueFalse", 100, "true/false metadata");
            // Sits at 75, which is below the 80 to 90 that the questions-to-text and
            // text-comprehension rules give the same intent.
            Add(intents, "ReadingComprehension", 75, "true/false can support comprehension");
        }

        if (ContainsAny(metadata, "short-answer", "short answer", "short-answer-questions", "kurzantwort", "reponse courte", "respuesta corta",
            "risposta breve", "resposta curta", "krotka odpowiedz", "kratka odpoved", "简答", "短答"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated short-answer material");
            Add(intents, "ShortAnswer", 100, "short-answer metadata");
            Add(intents, "ReadingComprehension", 75, "short-answer questions can support comprehension");
        }

        if (ContainsAny(metadata, "open-questions", "open questions", "offene fragen", "questions ouvertes", "preguntas abiertas",
            "domande aperte", "perguntas abertas", "pytania otwarte", "otevrene otazky", "开放性问题", "記述問題"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated open-question material");
            Add(intents, "OpenQuestions", 100, "open-question metadata");
        }

        if (ContainsAny(metadata, "who-says-what", "who says what", "qui dit", "wer sagt", "quien dice", "chi dice", "quem diz", "kto mowi", "kdo rika", "谁说", "誰が言う"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated who-says-what material");
            Add(intents, "WhoSaysWhat", 100, "who-says-what metadata");
        }

        if (ContainsAny(metadata, "sequencing", "put in order", "reihenfolge", "mettre dans l'ordre", "ordonner", "secuencia", "poner en orden",
            "sequenza", "metti in ordine", "sequencia", "colocar em ordem", "kolejnosc", "uporzadkuj", "seradit", "poradi", "排序", "順番", "並べ替え"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated sequencing material");
            Add(intents, "Sequencing", 100, "sequencing metadata");
        }

        if (ContainsAny(metadata, "note-taking-table", "note taking table", "notiztabelle", "tabelle ausfullen", "tableau de notes", "completer le tableau",
            "tabla de notas", "completar la tabla", "tabella appunti", "completa la tabella", "tabela de notas", "preencher a tabela",
            "tabela notatek", "uzupelnij tabele", "tabulka poznamek", "doplnte tabulku", "笔记表", "填写表格", "ノート表", "表を完成"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated note-taking table material");
            Add(intents, "NoteTakingTable", 100, "note-taking metadata");
        }

        // Unlike the worksheet formats, the analysis formats from here to the three-level rule do
        // not add WorksheetSectionCandidate.
        if (ContainsAny(metadata, "source-profile", "source profile", "quellensteckbrief", "fiche source", "profil de source", "perfil de fuente",
            "ficha de fuente", "profilo della fonte", "scheda fonte", "perfil da fonte", "profil zrodla", "karta zrodla", "profil pramene", "karta pramene",
            "资料档案", "来源档案", "史料プロフィール", "資料プロフィール"))
        {
            Add(intents, "SourceProfile", 100, "source-profile metadata");
            Add(intents, "SourceText", 70, "source profile supports source analysis");
        }

        if (ContainsAny(metadata, "cause-effect-chain", "cause effect", "cause-effect", "ursache-folge", "cause consequence", "causa efecto",
            "causa conseguenza", "causa efeito", "przyczyna skutek", "pricina nasledek", "因果", "原因 结果", "原因 結果"))
        {
            Add(intents, "CauseEffectChain", 100, "cause-effect metadata");
        }

        if (ContainsAny(metadata, "thesis-evidence-explanation", "thesis evidence explanation", "these beleg erklarung", "claim evidence explanation",
            "these preuve explication", "tesis evidencia explicacion", "tesi prova spiegazione", "tese evidencia explicacao",
            "teza dowod wyjasnienie", "teze dukaz vysvetleni", "论点 证据 解释", "主張 根拠 説明"))
        {
            Add(intents, "ThesisEvidenceExplanation", 100, "thesis-evidence-explanation metadata");
        }

        if (ContainsAny(metadata, "comparison-table", "comparison table", "vergleichstabelle", "tableau comparatif", "tabla comparativa",
            "tabella comparativa", "tabela comparativa", "tabela porownawcza", "srovnavaci tabulka", "对比表", "比较表", "比較表"))
        {
            Add(intents, "ComparisonTable", 100, "comparison-table metadata");
        }

        if (ContainsAny(metadata, "timeline", "zeitstrahl", "frise chronologique", "linea de tiempo", "linea del tempo",
            "linha do tempo", "os czasu", "oś czasu", "casova osa", "时间线", "年表", "タイムライン"))
        {
            Add(intents, "Timeline", 100, "timeline metadata");
        }

        // Because "explanation" is a plain substring, metadata containing
        // "thesis-evidence-explanation" also fires this rule and gains Explanation 100 and Summary
        // 65.
        if (ContainsAny(metadata, "explanation", "erklarung", "explication", "explicacion", "spiegazione", "explicacao", "wyjasnienie", "vysvetleni", "解释", "説明"))
        {
            Add(intents, "Explanation", 100, "explanation metadata");
            Add(intents, "Summary", 65, "explanation can support introduction/reference");
        }

        // The short keywords "笔记" and "ノート" are substrings of the note-taking-table keywords "笔记表"
        // and "ノート表", so such metadata fires this rule as well. Unlike
        // ExtractRequestedActivityIntents, this method does not strip those terms first.
        if (ContainsAny(metadata, "notebook-entry", "notebook entry", "hefteintrag", "merksatz", "trace ecrite", "cahier",
            "entrada de cuaderno", "apunte", "voce di quaderno", "appunto", "entrada no caderno", "notatka do zeszytu",
            "zapis do zeszytu", "zapis do sesitu", "笔记", "课堂笔记", "ノート", "まとめ"))
        {
            Add(intents, "NotebookEntry", 100, "notebook-entry metadata");
            // With both the explanation rule and this rule firing, Summary ends at 70 because Add
            // keeps the larger score, not the later one.
            Add(intents, "Summary", 70, "notebook entry can support reference/summary");
        }

        if (ContainsAny(metadata, "board-plan", "board plan", "tafelbild", "plan de tableau", "tableau noir", "plan de pizarra",
            "pizarra", "schema alla lavagna", "lavagna", "plano de quadro", "quadro", "plan tablicy", "tablica", "plan tabule", "tabule",
            "板书", "黑板设计", "板書", "黒板"))
        {
            Add(intents, "BoardPlan", 100, "board-plan metadata");
            Add(intents, "TeacherNote", 70, "board plan is usually teacher support");
        }

        if (ContainsAny(metadata, "graduated-hints", "graduated hints", "gestufte hilfen", "hilfekarten", "indices gradues",
            "cartes d'aide", "pistas graduadas", "tarjetas de ayuda", "sugerencias graduadas", "aiuti graduati", "schede di aiuto",
            "dicas graduadas", "cartoes de ajuda", "stopniowane podpowiedzi", "karty pomocy", "odstupnovane napovedy", "karticky napovedy",
            "分层提示", "提示卡", "段階的ヒント", "ヒントカード"))
        {
            Add(intents, "GraduatedHints", 100, "graduated-hints metadata");
        }

        if (ContainsAny(metadata, "three-level-version", "three level", "drei niveaus", "support standard challenge",
            "trois niveaux", "tres niveles", "tre livelli", "tres niveis", "trzy poziomy", "tri urovne", "三个层次", "三个级别", "三段階", "3段階"))
        {
            Add(intents, "ThreeLevelVersion", 100, "three-level-version metadata");
        }

        if (ContainsAny(metadata, "questions-to-text", "questions to text", "questions to the text", "fragen zum text"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated questions-to-text material");
            Add(intents, "QuestionsToText", 100, "questions-to-text metadata");
            Add(intents, "ReadingComprehension", 80, "text questions support reading comprehension");
        }

        if (ContainsAny(metadata, "text-comprehension", "text comprehension", "source text comprehension", "quellenverstandnis", "textverstandnis"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated source-based text comprehension material");
            Add(intents, "ReadingComprehension", 90, "text comprehension supports source/text understanding");
            Add(intents, "QuestionsToText", 85, "text comprehension contains questions to a source text");
            Add(intents, "SourceText", 65, "source-derived comprehension task");
        }

        if (ContainsAny(metadata, "listening-comprehension", "listening comprehension", "hoerverstehen", "horverstehen"))
        {
            Add(intents, "WorksheetSectionCandidate", 100, "generated listening-comprehension material");
            Add(intents, "ListeningComprehension", 100, "listening-comprehension metadata");
            Add(intents, "TranscriptOrDialogue", 80, "generated from transcript/dialogue source");
            Add(intents, "SourceText", 60, "source-derived listening task");
        }

        // The only rule that uses HasSolution. Its score of 90 stays below the 100 given by any
        // explicit format rule above, so a format match keeps its higher score.
        if (input.HasSolution && ContainsAny(type, "exercise", "worksheet", "task", "practice"))
        {
            Add(intents, "WorksheetSectionCandidate", 90, "material has a solution and exercise-like type");
        }

        // Searches excerpts too, so a rubric mentioned only inside the content still counts.
        if (ContainsAny(text, "rubric", "criteria", "bewertung", "erwartungshorizont", "evaluation standards", "assessment criteria"))
        {
            Add(intents, "EvaluationRubric", 80, "rubric or evaluation criteria signal");
        }

        // "note" also covers "teacher note", so any role text containing the word note fires this
        // rule.
        if (ContainsAny(role, "teacher note", "note"))
        {
            Add(intents, "TeacherNote", 80, "context role indicates teacher note");
        }

        // Runs after the listening-comprehension metadata rule, so TranscriptOrDialogue rises from
        // 80 to 90 there, while ListeningComprehension 85 loses to an existing 100.
        if (ContainsAny(text, "hoertext", "hortext", "hoerverstehen", "horverstehen", "listening", "transcript", "dialogue transcript", "dialogue", "conversation", "gespraech", "gesprach", "dialog"))
        {
            Add(intents, "TranscriptOrDialogue", 90, "listening/dialogue title or content signal");
            Add(intents, "ListeningComprehension", 85, "transcript/dialogue can support listening comprehension");
            Add(intents, "ReadingComprehension", 55, "readable transcript can support text comprehension secondarily");
        }

        // A content-shape check on the student excerpt alone, for dialogue that carries no telling
        // keyword. It adds lower scores than the keyword rule.
        if (LooksLikeDialogue(studentExcerpt))
        {
            Add(intents, "TranscriptOrDialogue", 70, "speaker-like turns in excerpt");
            Add(intents, "ListeningComprehension", 65, "dialogue pattern can support listening comprehension");
            Add(intents, "SourceText", 60, "dialogue transcript is usable source text");
        }

        if (ContainsAny(text, "grammatik", "grammar", "regel", "rule", "conjugation", "tense", "verbformen", "present tense", "declension", "deklination"))
        {
            Add(intents, "GrammarReference", 85, "grammar rule or form signal");
            Add(intents, "GrammarPractice", 80, "grammar reference can support grammar practice");
            Add(intents, "FillInTheGap", 65, "grammar rules can support gap-fill practice");
        }

        if (ContainsAny(text, "vocabulary", "vocabulaire", "vokabel", "wortschatz", "word list", "glossary"))
        {
            Add(intents, "VocabularyReference", 85, "vocabulary list signal");
            Add(intents, "VocabularyPractice", 80, "vocabulary reference can support practice");
            Add(intents, "Matching", 65, "vocabulary lists can support matching");
            Add(intents, "FillInTheGap", 55, "vocabulary can support gap-fill items");
        }

        // Tests the raw vocabulary excerpt instead of its normalized form. Any non-blank
        // vocabulary part is enough on its own, without the list-shape test.
        if (!string.IsNullOrWhiteSpace(input.VocabularyExcerpt) || LooksLikeVocabularyList(studentExcerpt))
        {
            Add(intents, "VocabularyReference", 70, "vocabulary part or list-like excerpt");
            Add(intents, "VocabularyPractice", 65, "list-like vocabulary can support practice");
        }

        // The shape test only runs when the keyword test fails, and it returns false whenever the
        // metadata names an exercise-like format.
        if (ContainsAny(text, "lehrbuchtext", "lesetext", "source text", "reading text", "textbook", "article", "excerpt") || LooksLikeSourceText(studentExcerpt, metadata))
        {
            Add(intents, "SourceText", 85, "source/textbook text signal");
            Add(intents, "ReadingComprehension", 80, "source text can support reading comprehension");
            Add(intents, "QuestionsToText", 70, "source text can support questions to text");
            Add(intents, "TrueFalse", 60, "source text can support true/false checks");
            Add(intents, "VocabularyPractice", 55, "source text can support vocabulary in context");
            Add(intents, "Summary", 55, "source text can support summary tasks");
        }

        // "write " keeps its trailing space so that it matches the word followed by a space, not
        // only its first letters inside longer words.
        if (ContainsAny(text, "writing task", "schreiben", "write ", "text production", "textproduktion"))
        {
            Add(intents, "WritingTask", 75, "writing task signal");
            Add(intents, "TextProduction", 70, "text production signal");
        }

        if (ContainsAny(text, "speaking", "sprechen", "oral", "discussion", "diskussion", "debate"))
        {
            Add(intents, "SpeakingPrompt", 70, "speaking/oral signal");
            Add(intents, "DiscussionPrompt", 65, "discussion prompt signal");
        }

        // Unknown is only added when every rule above failed, so it never sits beside real
        // intents.
        if (intents.Count == 0)
        {
            Add(intents, "Unknown", 30, "no strong classroom-use signal");
        }

        // Ties on confidence are ordered by label using OrdinalIgnoreCase, which gives a stable
        // order. Take(8) drops the weakest intents when more rules fired.
        return intents.Values
            .OrderByDescending(intent => intent.Confidence)
            .ThenBy(intent => intent.DisplayName, System.StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Joins the non-blank values and normalizes them once; each AddIfRequested call then adds its
    /// intent at 100 when any of its keywords occurs. Every result therefore has confidence 100 and
    /// is ordered by label alone. For example, "Leseverstehen mit Lückentext" normalizes to
    /// "leseverstehen mit luckentext" and yields Fill-in-the-gap and then Reading comprehension.
    /// </summary>
    public IReadOnlyList<MaterialActivityIntent> ExtractRequestedActivityIntents(params string[] values)
    {
        // Blank and null entries are skipped, so an all-empty call searches an empty string and
        // returns an empty list.
        var text = NormalizeForSearch(string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value))));
        var intents = new Dictionary<string, MaterialActivityIntent>(System.StringComparer.OrdinalIgnoreCase);

        AddIfRequested(intents, text, "ListeningComprehension", "teacher requested listening comprehension", "hoerverstehen", "horverstehen", "listening comprehension", "ecoute", "comprehension orale", "comprension auditiva", "comprensione orale", "compreensao oral", "rozumienie ze sluchu", "poslech s porozumenim", "听力理解", "リスニング");
        AddIfRequested(intents, text, "ReadingComprehension", "teacher requested text comprehension", "leseverstehen", "reading comprehension", "text comprehension", "source comprehension", "source text comprehension", "comprehension ecrite", "reading exercise", "comprension lectora", "comprensione del testo", "compreensao de leitura", "czytanie ze zrozumieniem", "cteni s porozumenim", "阅读理解", "読解");
        AddIfRequested(intents, text, "GrammarPractice", "teacher requested grammar practice", "grammatikuebung", "grammatikubung", "grammar exercise", "grammar practice", "grammatik", "grammar", "grammaire", "gramatica", "grammatica", "gramatyka", "mluvnice", "语法", "文法");
        AddIfRequested(intents, text, "VocabularyPractice", "teacher requested vocabulary practice", "wortschatz", "vocabulary", "vokabel", "vocabulaire", "vocabulario", "vocabolario", "slownictwo", "slovni zasoba", "词汇", "語彙");
        AddIfRequested(intents, text, "WritingTask", "teacher requested writing", "writing task", "schreiben", "ecriture", "ecrire", "escritura", "scrittura", "escrita", "pisanie", "psani", "写作", "作文");
        // The French, Italian and Portuguese phrases for listening comprehension contain "oral".
        // They are blanked out for this one check so that such a request is not also read as
        // speaking; every other check uses the unchanged text.
        AddIfRequested(intents, text.Replace("comprehension orale", " ").Replace("comprensione orale", " ").Replace("compreensao oral", " "), "SpeakingPrompt", "teacher requested speaking", "speaking", "sprechen", "oral", "parler", "hablar", "parlare", "falar", "mowienie", "mluveny", "口语", "会話");
        AddIfRequested(intents, text, "MultipleChoice", "teacher requested multiple choice", "multiple choice", "multiple-choice", "mcq", "choix multiple", "opcion multiple", "seleccion multiple", "scelta multipla", "multipla escolha", "wybor wielokrotny", "test wyboru", "vyber z moznosti", "多项选择", "选择题", "選択問題", "多肢選択");
        AddIfRequested(intents, text, "FillInTheGap", "teacher requested fill-in-the-gap", "fill-in-the-gap", "fill in the gap", "lueckentext", "luckentext", "texte a trous", "completer les blancs", "rellenar huecos", "completar huecos", "riempimento", "preencher lacunas", "uzupelnij luki", "doplnte mezery", "填空", "穴埋め");
        AddIfRequested(intents, text, "TrueFalse", "teacher requested true/false", "true/false", "true false", "vrai/faux", "vrai faux", "vrai ou faux", "richtig/falsch", "richtig falsch", "wahr/falsch", "wahr falsch", "verdadero falso", "vero falso", "verdadeiro falso", "prawda falsz", "prawda/fałsz", "pravda nepravda", "正确 错误", "正误", "正誤");
        AddIfRequested(intents, text, "QuestionsToText", "teacher requested questions to text", "fragen zum text", "questions to text", "questions to the text", "questions sur le texte", "preguntas sobre el texto", "domande sul testo", "perguntas sobre o texto", "pytania do tekstu", "otazky k textu", "课文问题", "本文についての質問");
        AddIfRequested(intents, text, "ShortAnswer", "teacher requested short-answer questions", "short answer", "short answers", "short-answer", "kurzantwort", "reponse courte", "respuesta corta", "risposta breve", "resposta curta", "krotka odpowiedz", "kratka odpoved", "简答", "短答");
        AddIfRequested(intents, text, "OpenQuestions", "teacher requested open questions", "open questions", "offene fragen", "open-ended questions", "questions ouvertes", "preguntas abiertas", "domande aperte", "perguntas abertas", "pytania otwarte", "otevrene otazky", "开放性问题", "記述問題");
        AddIfRequested(intents, text, "WhoSaysWhat", "teacher requested who-says-what", "who says what", "who-says-what", "qui dit", "wer sagt", "quien dice", "chi dice", "quem diz", "kto mowi", "kdo rika", "谁说", "誰が言う");
        // "zuordnen" contains the sequencing keyword "ordne". Blanking "zuordn" here stops a
        // matching request from also being read as sequencing.
        AddIfRequested(intents, text.Replace("zuordn", " "), "Sequencing", "teacher requested sequencing", "sequencing", "put in order", "order the events", "reihenfolge", "ordne", "mettre dans l'ordre", "ordonner", "secuencia", "poner en orden", "sequenza", "metti in ordine", "sequencia", "colocar em ordem", "kolejnosc", "uporzadkuj", "seradit", "poradi", "排序", "順番", "並べ替え");
        AddIfRequested(intents, text, "NoteTakingTable", "teacher requested note-taking table", "note-taking", "note taking", "note-taking table", "tabelle ausfullen", "notiztabelle", "tableau de notes", "completer le tableau", "tabla de notas", "completar la tabla", "tabella appunti", "completa la tabella", "tabela de notas", "preencher a tabela", "tabela notatek", "uzupelnij tabele", "tabulka poznamek", "doplnte tabulku", "笔记表", "填写表格", "ノート表", "表を完成");
        AddIfRequested(intents, text, "Matching", "teacher requested matching", "matching", "zuordnung", "zuordnen", "match", "appariement", "associer", "relier", "emparejar", "relacionar", "abbinamento", "collega", "correspondencia", "dopasowanie", "polacz", "prirazovani", "spoj", "匹配", "连线", "マッチング", "対応");
        AddIfRequested(intents, text, "Explanation", "teacher requested explanation", "explanation", "erklarung", "erklaerung", "explain", "explication", "explicacion", "spiegazione", "explicacao", "wyjasnienie", "vysvetleni", "解释", "説明");
        // Removes the note-taking-table terms, which contain the notebook keywords "笔记" and "ノート",
        // so a note-taking request does not also produce NotebookEntry.
        AddIfRequested(intents, text.Replace("笔记表", " ").Replace("ノート表", " "), "NotebookEntry", "teacher requested notebook entry", "notebook entry", "hefteintrag", "merksatz", "trace ecrite", "cahier", "entrada de cuaderno", "apunte", "voce di quaderno", "appunto", "entrada no caderno", "notatka do zeszytu", "zapis do zeszytu", "zapis do sesitu", "笔记", "课堂笔记", "ノート", "まとめ");
        AddIfRequested(intents, text, "BoardPlan", "teacher requested board plan", "board plan", "tafelbild", "plan de tableau", "tableau noir", "plan de pizarra", "pizarra", "schema alla lavagna", "lavagna", "plano de quadro", "quadro", "plan tablicy", "tablica", "plan tabule", "tabule", "板书", "黑板设计", "板書", "黒板");
        AddIfRequested(intents, text, "Timeline", "teacher requested timeline", "timeline", "zeitstrahl", "chronology", "frise chronologique", "linea de tiempo", "linea del tempo", "linha do tempo", "os czasu", "oś czasu", "casova osa", "时间线", "年表", "タイムライン");
        AddIfRequested(intents, text, "ComparisonTable", "teacher requested comparison table", "comparison table", "vergleichstabelle", "compare and contrast", "tableau comparatif", "tabla comparativa", "tabella comparativa", "tabela comparativa", "tabela porownawcza", "srovnavaci tabulka", "对比表", "比较表", "比較表");
        AddIfRequested(intents, text, "SourceProfile", "teacher requested source profile", "source profile", "quellensteckbrief", "source analysis profile", "fiche source", "profil de source", "perfil de fuente", "ficha de fuente", "profilo della fonte", "scheda fonte", "perfil da fonte", "profil zrodla", "karta zrodla", "profil pramene", "karta pramene", "资料档案", "来源档案", "史料プロフィール", "資料プロフィール");
        AddIfRequested(intents, text, "CauseEffectChain", "teacher requested cause-effect chain", "cause-effect chain", "cause effect chain", "ursache-folge", "ursache folge", "cause consequence", "causa efecto", "causa conseguenza", "causa efeito", "przyczyna skutek", "pricina nasledek", "因果", "原因 结果", "原因 結果");
        AddIfRequested(intents, text, "ThesisEvidenceExplanation", "teacher requested thesis-evidence-explanation", "thesis evidence explanation", "thesis-evidence-explanation", "claim evidence explanation", "these beleg erklarung", "these preuve explication", "tesis evidencia explicacion", "tesi prova spiegazione", "tese evidencia explicacao", "teza dowod wyjasnienie", "teze dukaz vysvetleni", "论点 证据 解释", "主張 根拠 説明");
        // The broad keywords "hilfen" and "hints" fire on their own, so any request mentioning
        // hints at all yields GraduatedHints.
        AddIfRequested(intents, text, "GraduatedHints", "teacher requested graduated hints", "graduated hints", "hilfen", "hilfekarten", "gestufte hilfen", "hints", "indices gradues", "cartes d'aide", "pistas graduadas", "tarjetas de ayuda", "sugerencias graduadas", "aiuti graduati", "schede di aiuto", "dicas graduadas", "cartoes de ajuda", "stopniowane podpowiedzi", "karty pomocy", "odstupnovane napovedy", "karticky napovedy", "分层提示", "提示卡", "段階的ヒント", "ヒントカード");
        AddIfRequested(intents, text, "ThreeLevelVersion", "teacher requested differentiated levels", "three differentiated versions", "three-level", "three level", "drei niveaus", "differenzierung", "support standard challenge", "trois niveaux", "tres niveles", "tre livelli", "tres niveis", "trzy poziomy", "tri urovne", "三个层次", "三个级别", "三段階", "3段階");
        // "resume" also catches the French "résumé", because accents are stripped before matching.
        AddIfRequested(intents, text, "Summary", "teacher requested summary", "summary", "zusammenfassung", "resume");

        // Unlike inference, there is no cap here, so every requested activity found is returned.
        return intents.Values
            .OrderByDescending(intent => intent.Confidence)
            .ThenBy(intent => intent.DisplayName, System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns one entry per requested intent, in request order. Each entry names either the
    /// descriptor that supports it best or a missing marker with confidence 0. The same material
    /// may be chosen for several requests. An empty descriptor list makes every entry missing.
    /// </summary>
    public IReadOnlyList<MaterialActivityIntentMatch> SuggestMatches(
        IReadOnlyList<MaterialActivityIntent> requestedIntents,
        IReadOnlyList<WorksheetMaterialContextDescriptor> descriptors)
    {
        // With nothing requested there is nothing to match, so an empty array is returned without
        // reading the descriptors.
        if (requestedIntents.Count == 0)
        {
            return System.Array.Empty<MaterialActivityIntentMatch>();
        }

        var matches = new List<MaterialActivityIntentMatch>();
        foreach (var requested in requestedIntents)
        {
            // Each descriptor contributes its single best supporting intent. Descriptors are then
            // ranked by that intent's confidence, with ties going to the alphabetically first
            // title.
            var candidate = descriptors
                .Select(descriptor => new
                {
                    Descriptor = descriptor,
                    Intent = ResolveBestSupportingIntent(requested.IntentId, descriptor.ActivityIntents)
                })
                .Where(candidate => candidate.Intent is not null)
                .OrderByDescending(candidate => candidate.Intent!.Confidence)
                .ThenBy(candidate => candidate.Descriptor.Title, System.StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            // The candidate is null when there are no descriptors, and its intent is null when no
            // descriptor carries a supporting intent; both cases produce a missing entry.
            if (candidate?.Intent is null)
            {
                matches.Add(new MaterialActivityIntentMatch
                {
                    RequestedIntentId = requested.IntentId,
                    RequestedDisplayName = requested.DisplayName,
                    IsMissing = true,
                    Confidence = 0,
                    Reason = BuildMissingReason(requested.IntentId)
                });
                // Moves on so that the missing request does not also receive a material entry.
                continue;
            }

            // The reason names the intent that made the match, which may be a supporting one
            // rather than the one requested, followed by the reason stored when that intent was
            // inferred.
            matches.Add(new MaterialActivityIntentMatch
            {
                RequestedIntentId = requested.IntentId,
                RequestedDisplayName = requested.DisplayName,
                MaterialId = candidate.Descriptor.MaterialId,
                MaterialTitle = candidate.Descriptor.Title,
                Confidence = candidate.Intent.Confidence,
                Reason = "likely use: " + candidate.Intent.DisplayName + "; " + candidate.Intent.Reason
            });
        }

        return matches;
    }

    /// <summary>
    /// Lookup ignores case; unknown ids come back unchanged, so callers always get a non-null label
    /// for a non-null id.
    /// </summary>
    public string GetDisplayName(string intentId)
    {
        return DisplayNames.TryGetValue(intentId, out var displayName) ? displayName : intentId;
    }

    /// <summary>
    /// Within one descriptor, an intent with exactly the requested id is ranked before any
    /// supporting intent, whatever the confidences. For example, ReadingComprehension at 55 beats
    /// SourceText at 85. Across descriptors SuggestMatches compares only the returned confidence,
    /// so that descriptor competes at 55 and loses to another descriptor whose best supporting
    /// intent is SourceText at 85.
    /// </summary>
    private MaterialActivityIntent? ResolveBestSupportingIntent(
        string requestedIntentId,
        IReadOnlyList<MaterialActivityIntent> candidateIntents)
    {
        var supportedIds = ResolveSupportingIntentIds(requestedIntentId);
        return candidateIntents
            .Where(intent => supportedIds.Contains(intent.IntentId, System.StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(intent => intent.IntentId.Equals(requestedIntentId, System.StringComparison.OrdinalIgnoreCase) ? 20 : 0)
            .ThenByDescending(intent => intent.Confidence)
            .FirstOrDefault();
    }

    /// <summary>
    /// Lists which stored intent ids can satisfy a requested id, the requested id always first. The
    /// switch compares exactly and with case, unlike the dictionaries. Any id not listed, such as
    /// Summary or SpeakingPrompt, falls to the default and can also be met by
    /// WorksheetSectionCandidate.
    /// </summary>
    private static IReadOnlyList<string> ResolveSupportingIntentIds(string requestedIntentId) =>
        requestedIntentId switch
        {
            "ReadingComprehension" => ["ReadingComprehension", "SourceText", "QuestionsToText"],
            "ListeningComprehension" => ["ListeningComprehension", "TranscriptOrDialogue"],
            "GrammarPractice" => ["GrammarPractice", "GrammarReference", "FillInTheGap", "WorksheetSectionCandidate"],
            "VocabularyPractice" => ["VocabularyPractice", "VocabularyReference", "Matching", "FillInTheGap"],
            "WritingTask" => ["WritingTask", "TextProduction"],
            "MultipleChoice" => ["MultipleChoice"],
            "FillInTheGap" => ["FillInTheGap"],
            "Matching" => ["Matching"],
            "TrueFalse" => ["TrueFalse"],
            "ShortAnswer" => ["ShortAnswer"],
            "OpenQuestions" => ["OpenQuestions"],
            "WhoSaysWhat" => ["WhoSaysWhat"],
            "Sequencing" => ["Sequencing"],
            "NoteTakingTable" => ["NoteTakingTable"],
            "SourceProfile" => ["SourceProfile"],
            "CauseEffectChain" => ["CauseEffectChain"],
            "ThesisEvidenceExplanation" => ["ThesisEvidenceExplanation"],
            "ComparisonTable" => ["ComparisonTable"],
            "Timeline" => ["Timeline"],
            "Explanation" => ["Explanation", "Summary"],
            "NotebookEntry" => ["NotebookEntry", "Summary"],
            "BoardPlan" => ["BoardPlan", "TeacherNote"],
            "GraduatedHints" => ["GraduatedHints"],
            "ThreeLevelVersion" => ["ThreeLevelVersion"],
            _ => [requestedIntentId, "WorksheetSectionCandidate"]
        };

    /// <summary>
    /// Gives specific wording for some intents; all others share the generic fallback text.
    /// </summary>
    private static string BuildMissingReason(string intentId) =>
        intentId switch
        {
            "ListeningComprehension" => "no strong transcript/dialogue/listening source found",
            "ReadingComprehension" => "no strong source/textbook/reading text found",
            "GrammarPractice" => "no strong grammar note or generated grammar exercise found",
            "VocabularyPractice" => "no strong vocabulary list or vocabulary source found",
            "SourceProfile" => "no source-profile material found",
            "CauseEffectChain" => "no cause-effect chain material found",
            "ThesisEvidenceExplanation" => "no thesis-evidence-explanation material found",
            "ComparisonTable" => "no comparison table material found",
            "Timeline" => "no timeline material found",
            "GraduatedHints" => "no graduated-hints material found",
            "ThreeLevelVersion" => "no three-level version material found",
            _ => "no strong matching material candidate found"
        };

    /// <summary>
    /// Normalizes each keyword before the search; ContainsAny normalizes it again, which yields the
    /// same string for text already produced by NormalizeForSearch.
    /// </summary>
    private void AddIfRequested(
        Dictionary<string, MaterialActivityIntent> intents,
        string text,
        string intentId,
        string reason,
        params string[] signals)
    {
        if (ContainsAny(text, signals.Select(NormalizeForSearch).ToArray()))
        {
            Add(intents, intentId, 100, reason);
        }
    }

    /// <summary>
    /// Stores an intent only if its id is new or the new score is higher. On equal scores the first
    /// reason is kept, so rule order decides which explanation a tie shows. Scores are clamped into
    /// the range 0 to 100.
    /// </summary>
    private void Add(Dictionary<string, MaterialActivityIntent> intents, string intentId, int confidence, string reason)
    {
        if (intents.TryGetValue(intentId, out var existing) && existing.Confidence >= confidence)
        {
            return;
        }

        intents[intentId] = new MaterialActivityIntent
        {
            IntentId = intentId,
            DisplayName = GetDisplayName(intentId),
            Confidence = System.Math.Clamp(confidence, 0, 100),
            Reason = reason
        };
    }

    /// <summary>
    /// Counts lines that start with a short speaker label followed by a colon, and needs at least
    /// two. Splitting on '\n' with trimming also removes a trailing '\r', so Windows line endings
    /// behave the same.
    /// </summary>
    private static bool LooksLikeDialogue(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        return content
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Count(line =>
            {
                var colon = line.IndexOf(':');
                // The label must be 1 to 24 characters long and use only letters, spaces, hyphens
                // and periods, so "Anna: Hallo" counts while "12:30 Uhr" and a line starting with
                // ':' do not.
                return colon > 0 && colon <= 24 && line[..colon].All(character => char.IsLetter(character) || char.IsWhiteSpace(character) || character == '-' || character == '.');
            }) >= 2;
    }

    /// <summary>
    /// Treats an excerpt as running prose when it is at least 240 characters long, has at least two
    /// lines of 80 or more characters, and has few numbered lines. The excerpt is rejected outright
    /// when the metadata names an exercise-like format.
    /// </summary>
    private static bool LooksLikeSourceText(string content, string metadata)
    {
        if (string.IsNullOrWhiteSpace(content) || ContainsAny(metadata, "exercise", "worksheet", "multiple", "matching", "fill"))
        {
            return false;
        }

        var lines = content
            .Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .ToArray();
        var longLines = lines.Count(line => line.Length >= 80);
        // A numbered line begins with one digit followed by '.' or ')', such as "3." or "3)". A
        // two-digit start like "10." is not counted, because its second character is a digit.
        var numberedLines = lines.Count(line => line.Length > 2 && char.IsDigit(line[0]) && (line[1] == '.' || line[1] == ')'));
        // The numbered-line limit is max(2, lines/3) using integer division: with 9 lines and 3
        // numbered, the limit is 3 and 3 < 3 fails, so the excerpt is not prose.
        return content.Length >= 240 && longLines >= 2 && numberedLines < System.Math.Max(2, lines.Length / 3);
    }

    /// <summary>
    /// Treats an excerpt as a word list when it has at least five lines and at least half of them,
    /// and never fewer than three, look like list entries. For example, 6 lines need 3 list-like
    /// lines and 10 lines need 5.
    /// </summary>
    private static bool LooksLikeVocabularyList(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return false;
        }

        var lines = content.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // A line counts as list-like if it starts with a bullet or contains " - ", " = " or a
        // colon, so speaker-labelled dialogue lines also count toward this test.
        var listyLines = lines.Count(line =>
            line.StartsWith("-", System.StringComparison.Ordinal) ||
            line.StartsWith("*", System.StringComparison.Ordinal) ||
            line.Contains(" - ", System.StringComparison.Ordinal) ||
            line.Contains(" = ", System.StringComparison.Ordinal) ||
            line.Contains(":", System.StringComparison.Ordinal));
        return lines.Length >= 5 && listyLines >= System.Math.Max(3, lines.Length / 2);
    }

    /// <summary>
    /// Expects a value already passed through NormalizeForSearch and normalizes each keyword the
    /// same way, so accents and case never decide a match. The comparison itself ignores case
    /// ordinally.
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments) =>
        fragments.Any(fragment => value.Contains(NormalizeForSearch(fragment), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Blank parts are dropped, so joined strings never get runs of separator spaces from empty
    /// fields.
    /// </summary>
    private static string JoinSearch(params string[] values) =>
        string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Returns an empty string for null or blank input, so callers can concatenate and search
    /// without null checks. Every keyword passes through this function inside ContainsAny, so any
    /// character it changes is changed in the searched text and the keywords alike.
    /// </summary>
    private static string NormalizeForSearch(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Canonical decomposition splits letters such as "é" into a base letter and a combining
        // mark, and the loop below drops the marks: "Lückentext" becomes "luckentext".
        var normalized = value.Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            // Only nonspacing marks are dropped; letters, digits, punctuation and other scripts
            // are kept and lower-cased with invariant culture rules.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.ToLowerInvariant(character));
            }
        }

        // Characters such as "ł" and "đ" have no decomposition, so they are mapped by hand, and
        // "ß" becomes "ss", turning "Großes" into "grosses".
        return builder
            .ToString()
            .Replace('ö', 'o')
            .Replace('ä', 'a')
            .Replace('ü', 'u')
            .Replace('ł', 'l')
            .Replace('Ł', 'l')
            .Replace('đ', 'd')
            .Replace('Đ', 'd')
            .Replace("ß", "ss", System.StringComparison.Ordinal);
    }
}
