/*
 * Works out which language an AI task request uses for each role (teacher notes, material content,
 * student instructions, responses, solutions, and any source and target) and writes the result
 * back onto the request. ResolveAndApply first builds classroom settings, then material settings
 * on top of them. Resolve picks the subject language, education mode and defaults, and ResolveCore
 * applies the mode's policy and then any language overrides found in the request's free text. The
 * legacy entry rebuilds the same inputs from fields and parameters already on the request.
 * ApplyBoundaryAliases stores the contract on the request, so a later legacy call returns it
 * unchanged.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Single owner of classroom/material language resolution and prompt-boundary aliases.
/// </summary>
public static class AuthoritativeLanguageContractResolver
{
    /// <summary>
    /// The classroom result is passed into ResolveMaterial, so the two resolver calls must run in
    /// this order. The override arguments are handed on as given; only the request must be
    /// non-null.
    /// </summary>
    public static ResolvedLanguageContract ResolveAndApply(
        AiTaskRequest request,
        Classroom? classroom,
        string? subjectDisplayName,
        string? appLanguageCode = null,
        string? yourOverride = null,
        string? studentInstructionOverride = null,
        string? targetOverride = null,
        AppPreferences? schoolPreferences = null)
    {
        // The classroom, subject and every override may be null, but resolution and the aliases
        // both read and write the request.
        ArgumentNullException.ThrowIfNull(request);

        var classroomSettings = ClassroomLanguageSettingsResolver.ResolveClassroom(
            classroom,
            subjectDisplayName,
            appLanguageCode,
            schoolPreferences);
        var materialSettings = ClassroomLanguageSettingsResolver.ResolveMaterial(
            classroomSettings,
            yourOverride,
            studentInstructionOverride,
            targetOverride);
        var contract = Resolve(
            request,
            classroom,
            subjectDisplayName,
            classroomSettings,
            materialSettings);
        // This mutates the request, including FinalResolvedLanguageContract. That is why
        // ResolveLegacyRequestAndApply returns early for a request that already went through here.
        ApplyBoundaryAliases(request, contract, classroomSettings, materialSettings);
        return contract;
    }

    /// <summary>
    /// Transitional adapter for tests and legacy call sites that construct requests
    /// directly without passing through material language selection.
    /// </summary>
    public static ResolvedLanguageContract ResolveLegacyRequestAndApply(AiTaskRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A contract stored by an earlier call wins as it stands, and its aliases are not written
        // again.
        if (request.FinalResolvedLanguageContract is not null)
        {
            return request.FinalResolvedLanguageContract;
        }

        // Parameters come before the matching properties, and the literal "German" ends the chain.
        // FirstNonEmpty therefore never yields an empty string here, and the null-forgiving
        // operator rests on Language's "German" fallback.
        var classroomBase = Language(FirstNonEmpty(
            GetParameter(request, "ResolvedYourLanguage"),
            request.ResolvedYourLanguage,
            GetParameter(request, "ResolvedTeacherFacingLanguage"),
            GetParameter(request, "ResolvedTeacherLanguage"),
            request.InstructionLanguage,
            "German"))!;
        // A subject that resolves to a known language name outranks InstructionLanguage. With no
        // task-language parameters and a language subject, the content follows the subject;
        // otherwise it falls back to the classroom base.
        var content = Language(FirstNonEmpty(
            GetParameter(request, "ResolvedStudentTaskLanguage"),
            GetParameter(request, "ResolvedTargetLanguage"),
            request.ResolvedTargetLanguage,
            AiLanguageCatalog.TryResolveKnownLanguageName(request.Subject),
            request.InstructionLanguage,
            classroomBase))!;
        // Unlike the content chain, the instruction chain never consults the subject, so
        // instructions stay in the teacher-side language unless told otherwise.
        var instruction = Language(FirstNonEmpty(
            GetParameter(request, "ResolvedStudentInstructionLanguage"),
            request.ResolvedStudentInstructionLanguage,
            GetParameter(request, "ResolvedInstructionLanguage"),
            request.InstructionLanguage,
            classroomBase))!;
        var subject = AiLanguageCatalog.TryResolveKnownLanguageName(request.Subject);
        // On this path the raw mode comes only from the parameter. The classroom base is the
        // reference for deciding whether a language subject is the mother tongue.
        var mode = ResolveMode(
            GetParameter(request, "LanguageEducationMode"),
            subject,
            classroomBase,
            out var modeSource);
        // With no separate teacher language here, the classroom base doubles as the teacher
        // language. The content and instruction values found above become ResolveCore's defaults.
        var contract = ResolveCore(
            request,
            classroomBase,
            classroomBase,
            subject,
            mode,
            modeSource,
            content,
            instruction,
            "Legacy request aliases");
        // Passing nulls skips the Classroom* parameters and leaves the request's language-code
        // overrides untouched.
        ApplyBoundaryAliases(request, contract, null, null);
        return contract;
    }

    private static ResolvedLanguageContract Resolve(
        AiTaskRequest request,
        Classroom? classroom,
        string? subjectDisplayName,
        ResolvedClassroomLanguageSettings classroomSettings,
        ResolvedMaterialLanguageSettings materialSettings)
    {
        // The display name comes first, then the request's subject, then the classroom subject id.
        // The result is null when none of them names a known language, for example a mathematics
        // subject.
        var subject = AiLanguageCatalog.TryResolveKnownLanguageName(FirstNonEmpty(
            subjectDisplayName,
            request.Subject,
            classroom?.SubjectId));
        var teacher = Language(materialSettings.YourLanguage)!;
        // Placeholder values such as "same as subject", "default" or "classroom language" are not
        // used as a language. In that case the material's student-instruction language stands in.
        var classroomInstruction = IsConcreteInstructionLanguage(classroom?.InstructionLanguage)
            ? Language(classroom!.InstructionLanguage)
            : null;
        // This becomes the classroomBase for ResolveCore and the comparison language for the
        // MotherTongue check in ResolveMode.
        var defaultInstruction = classroomInstruction
            ?? Language(materialSettings.StudentInstructionLanguage)!;
        // A mode set on the classroom outranks the request's LanguageEducationMode parameter.
        var mode = ResolveMode(
            FirstNonEmpty(classroom?.LanguageEducationMode, GetParameter(request, "LanguageEducationMode")),
            subject,
            defaultInstruction,
            out var modeSource);
        // Precedence runs as follows: the material override first, then a same-as-subject
        // preference on the classroom or the request, then a concrete classroom language, and last
        // the material's student-instruction language.
        string instructionPreference;
        string instructionSource;
        if (!string.IsNullOrWhiteSpace(materialSettings.StudentInstructionLanguageCodeOverride))
        {
            instructionPreference = Language(materialSettings.StudentInstructionLanguage)!;
            instructionSource = "Material student-instruction override";
        }
        else if (IsSameAsSubjectPreference(classroom?.InstructionLanguage)
            || IsSameAsSubjectPreference(request.InstructionLanguage))
        {
            // If the subject is not a language, a same-as-subject preference falls back to the
            // material target language.
            instructionPreference = subject ?? Language(materialSettings.TargetLanguage)!;
            instructionSource = "Classroom target-language instruction preference";
        }
        else if (classroomInstruction is not null)
        {
            instructionPreference = classroomInstruction;
            instructionSource = "Classroom.InstructionLanguage";
        }
        else
        {
            instructionPreference = Language(materialSettings.StudentInstructionLanguage)!;
            // Reaching this branch means the override is null or whitespace. A whitespace-only
            // value still earns the override label, while null uses the classroom setting's
            // source.
            instructionSource = materialSettings.StudentInstructionLanguageCodeOverride is not null
                ? "Material student-instruction override"
                : classroomSettings.StudentInstructionLanguageSource;
        }

        // The material target language counts only when a material target override or a classroom
        // target code is set. Otherwise a language subject is used, and last the default
        // instruction. For example, with no target codes, a "Spanish" subject gives Spanish
        // content, while a non-language subject gives defaultInstruction.
        var defaultContent = (!string.IsNullOrWhiteSpace(materialSettings.TargetLanguageCodeOverride)
            || !string.IsNullOrWhiteSpace(classroom?.TargetLanguageCode)
            ? Language(materialSettings.TargetLanguage)
            : null) ?? subject ?? defaultInstruction;
        return ResolveCore(
            request,
            defaultInstruction,
            teacher,
            subject,
            mode,
            modeSource,
            defaultContent,
            instructionPreference,
            instructionSource);
    }

    /// <summary>
    /// Every role starts at the classroom base, and the mode switch then reassigns the roles.
    /// Overrides parsed from the request text are applied last, so they beat both the mode and the
    /// settings.
    /// </summary>
    private static ResolvedLanguageContract ResolveCore(
        AiTaskRequest request,
        string classroomBase,
        string teacher,
        string? subjectLanguage,
        LanguageEducationMode mode,
        string modeSource,
        string defaultContent,
        string instructionPreference,
        string instructionSource)
    {
        var content = classroomBase;
        var instruction = classroomBase;
        var response = classroomBase;
        var solution = classroomBase;
        string? source = null;
        string? target = null;

        switch (mode)
        {
            // In MotherTongue mode every student-facing role, and the target, uses one language:
            // the subject's, or the base if the subject is not a language.
            case LanguageEducationMode.MotherTongue:
                content = subjectLanguage ?? classroomBase;
                instruction = content;
                response = content;
                solution = content;
                target = content;
                break;
            // In these modes the task is done in the subject language, while instructions may keep
            // a separate preference such as the classroom language.
            case LanguageEducationMode.ForeignLanguage:
            case LanguageEducationMode.AdditionalLanguage:
                content = subjectLanguage ?? defaultContent;
                instruction = instructionPreference;
                response = content;
                solution = content;
                target = content;
                break;
            // In BilingualContent mode the subject language is ignored. Content follows the target
            // settings or defaultContent, and instructions may differ.
            case LanguageEducationMode.BilingualContent:
                content = defaultContent;
                instruction = instructionPreference;
                response = content;
                solution = content;
                target = content;
                break;
            // In ClassicalLanguage mode, texts are read in the classical language and answered in
            // the base language, so source is the content language and target is the base.
            // Instructions switch to the content language only when the request asks for the
            // same-as-subject preference.
            case LanguageEducationMode.ClassicalLanguage:
                content = subjectLanguage ?? defaultContent;
                instruction = IsSameAsSubjectPreference(request.InstructionLanguage)
                    ? content
                    : classroomBase;
                response = classroomBase;
                solution = classroomBase;
                source = content;
                target = classroomBase;
                break;
            // None and any other value leave source and target null, so ApplyBoundaryAliases later
            // reports the content language as the target.
            default:
                content = defaultContent;
                instruction = instructionPreference;
                response = content;
                solution = content;
                break;
        }

        var overrides = ResolveExplicitOverrides(request);
        // FindDirection returns both values or neither. A found direction makes the source the
        // content language and the target the response and solution language.
        if (overrides.SourceLanguage is not null && overrides.TargetLanguage is not null)
        {
            source = overrides.SourceLanguage;
            target = overrides.TargetLanguage;
            content = source;
            response = target;
            solution = target;
        }
        // An everything-in request replaces every role, including the teacher language and any
        // direction just set.
        if (overrides.AllOutputLanguage is not null)
        {
            content = overrides.AllOutputLanguage;
            instruction = overrides.AllOutputLanguage;
            response = overrides.AllOutputLanguage;
            solution = overrides.AllOutputLanguage;
            teacher = overrides.AllOutputLanguage;
            target = overrides.AllOutputLanguage;
        }
        else
        {
            // Each role keeps its mode value unless that role was named explicitly. Solutions fall
            // back to the response override.
            content = overrides.MaterialContentLanguage ?? content;
            instruction = overrides.StudentInstructionLanguage ?? instruction;
            response = overrides.StudentResponseLanguage ?? response;
            solution = overrides.SolutionLanguage ?? overrides.StudentResponseLanguage ?? solution;
            teacher = overrides.TeacherFacingLanguage ?? teacher;
            source = overrides.SourceLanguage ?? source;
            target = overrides.TargetLanguage ?? target;
        }

        // These labels record where each role came from for diagnostics. Policy entries carry the
        // mode name, for example "ForeignLanguage policy".
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ClassroomBaseLanguage"] = "Explicit classroom interaction language, otherwise teacher/application language",
            ["TeacherFacingLanguage"] = overrides.TeacherFacingLanguage is not null || overrides.AllOutputLanguage is not null
                ? "Explicit teacher request" : "Classroom/material teacher language",
            ["SubjectLanguage"] = subjectLanguage is null ? "No intrinsic language subject" : "Subject language catalog",
            ["MaterialContentLanguage"] = overrides.MaterialContentLanguage is not null || overrides.AllOutputLanguage is not null
                ? "Explicit teacher request" : $"{mode} policy",
            ["StudentInstructionLanguage"] = overrides.StudentInstructionLanguage is not null || overrides.AllOutputLanguage is not null
                ? "Explicit teacher request" : instructionSource,
            ["StudentResponseLanguage"] = overrides.StudentResponseLanguage is not null || overrides.TargetLanguage is not null || overrides.AllOutputLanguage is not null
                ? "Explicit task direction/request" : $"{mode} policy",
            ["SolutionLanguage"] = overrides.SolutionLanguage is not null || overrides.TargetLanguage is not null || overrides.AllOutputLanguage is not null
                ? "Explicit task direction/request" : $"{mode} policy"
        };
        // The sources are wrapped read-only, so holders of the contract cannot change the labels.
        return new ResolvedLanguageContract
        {
            ClassroomBaseLanguage = classroomBase,
            TeacherFacingLanguage = teacher,
            SubjectLanguage = subjectLanguage,
            MaterialContentLanguage = content,
            StudentInstructionLanguage = instruction,
            StudentResponseLanguage = response,
            SolutionLanguage = solution,
            SourceLanguage = source,
            TargetLanguage = target,
            LanguageEducationMode = mode,
            LanguageEducationModeSource = modeSource,
            ExplicitOverrides = overrides,
            ResolutionSources = new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(sources)
        };
    }

    /// <summary>
    /// The raw text is normalised and parsed ignoring case, and text that does not parse counts as
    /// None. A None mode with a language subject is then inferred from that subject.
    /// </summary>
    private static LanguageEducationMode ResolveMode(
        string? raw,
        string? subjectLanguage,
        string classroomBase,
        out string source)
    {
        var parsed = System.Enum.TryParse<LanguageEducationMode>(
            NormalizeMode(raw),
            ignoreCase: true,
            out var value)
            ? value
            : LanguageEducationMode.None;
        // Inference works like this: "Latin" or "Ancient Greek" gives ClassicalLanguage, a subject
        // equal to the base (German with a German base) gives MotherTongue, and any other language
        // gives ForeignLanguage. The source label tells an empty raw value apart from a raw value
        // that yielded None.
        if (parsed == LanguageEducationMode.None && subjectLanguage is not null)
        {
            source = string.IsNullOrWhiteSpace(raw) ? "DefaultFromSubject" : "LegacyNoneCorrectedFromSubject";
            return subjectLanguage is "Latin" or "Ancient Greek"
                ? LanguageEducationMode.ClassicalLanguage
                : SameLanguage(subjectLanguage, classroomBase)
                    ? LanguageEducationMode.MotherTongue
                    : LanguageEducationMode.ForeignLanguage;
        }
        // Without a language subject, an unparseable non-empty value also lands here as None,
        // labelled "ClassroomMode".
        source = string.IsNullOrWhiteSpace(raw) ? "DefaultNone" : "ClassroomMode";
        return parsed;
    }

    /// <summary>
    /// Scans the user instructions, items, must-have text and Topic parameter together. A language
    /// phrase in any of them becomes an override.
    /// </summary>
    private static ExplicitLanguageOverrides ResolveExplicitOverrides(AiTaskRequest request)
    {
        var text = AiLanguageCatalog.Normalize(string.Join(" ",
            request.UserInstructions,
            request.ItemsText,
            request.MustHave,
            GetParameter(request, "Topic")));
        // With no text there is nothing to parse, and an empty override set is returned.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new ExplicitLanguageOverrides();
        }

        // Each role has its own English and German marker phrases. A role is set when one of its
        // markers is directly followed by a language alias.
        var all = FindLanguage(text,
            "write everything in", "everything in", "all output in", "alles auf", "alles in");
        var content = FindLanguage(text,
            "write the text in", "text in", "write the story in", "story in", "content in");
        var instruction = FindLanguage(text,
            "give the instructions in", "instructions in", "questions in", "fragen auf", "anweisungen auf");
        var response = FindLanguage(text,
            "respond in", "answer in", "responses in", "antworten auf");
        var teacher = FindLanguage(text,
            "teacher notes in", "didactic remarks in", "lehrerhinweise auf");
        var direction = FindDirection(text);

        // The broad markers, including a bare "auf", are tried only when no role-specific phrase
        // or direction matched. This keeps them from overruling a more precise request.
        if (all is null && content is null && instruction is null
            && response is null && teacher is null
            && direction.Source is null && direction.Target is null)
        {
            all = FindLanguage(text, "write in", "create in", "generate in", "auf");
        }

        // Solutions always follow the response override, since no separate solution marker is
        // parsed.
        return new ExplicitLanguageOverrides
        {
            AllOutputLanguage = all,
            MaterialContentLanguage = content,
            StudentInstructionLanguage = instruction,
            StudentResponseLanguage = response,
            SolutionLanguage = response,
            SourceLanguage = direction.Source,
            TargetLanguage = direction.Target,
            TeacherFacingLanguage = teacher
        };
    }

    private static (string? Source, string? Target) FindDirection(string text)
    {
        // Separators are tried from most to least specific, splitting at the last occurrence. A
        // language must be named on both sides, and both must differ, so "German to German" is
        // rejected. An index of 0 is skipped because the left side would be empty.
        // The bare " to " and " in " split only a translation request, as a topic language named
        // before "in English" is no source language.
        var translation = text.Contains("translat", StringComparison.Ordinal) || text.Contains("bersetz", StringComparison.Ordinal);
        foreach (var separator in translation ? new[] { " into ", " to ", " ins ", " in " } : new[] { " into ", " ins " })
        {
            var index = text.LastIndexOf(separator, StringComparison.Ordinal);
            if (index <= 0)
            {
                continue;
            }
            // Each side is searched on its own. When one side names several languages, catalog
            // order decides which one is returned, not position in the text.
            var source = FindMentionedLanguage(text[..index]);
            var target = FindMentionedLanguage(text[(index + separator.Length)..]);
            if (source is not null && target is not null && !SameLanguage(source, target))
            {
                return (source, target);
            }
        }

        // As a fallback, every ordered pair of distinct languages and their aliases is checked for
        // an adjacent phrase such as alias, " to ", alias. The first pair in catalog order wins.
        var names = AiLanguageCatalog.GetKnownLanguageNames();
        foreach (var source in names)
        {
            foreach (var sourceAlias in AiLanguageCatalog.GetAliases(source))
            {
                foreach (var target in names)
                {
                    if (SameLanguage(source, target))
                    {
                        continue;
                    }
                    foreach (var targetAlias in AiLanguageCatalog.GetAliases(target))
                    {
                        if (text.Contains(sourceAlias + " into " + targetAlias, StringComparison.Ordinal)
                            || text.Contains(sourceAlias + " to " + targetAlias, StringComparison.Ordinal)
                            || text.Contains("von " + sourceAlias + " ins " + targetAlias, StringComparison.Ordinal)
                            || text.Contains("von " + sourceAlias + " in " + targetAlias, StringComparison.Ordinal))
                        {
                            return (source, target);
                        }
                    }
                }
            }
        }
        return (null, null);
    }

    private static string? FindMentionedLanguage(string text)
    {
        // Padding with spaces lets an alias at the very start or end of the text match as a whole
        // word, while parts of longer words do not match.
        var padded = " " + text + " ";
        foreach (var name in AiLanguageCatalog.GetKnownLanguageNames())
        {
            if (AiLanguageCatalog.GetAliases(name).OrderByDescending(value => value.Length)
                .Any(alias => padded.Contains(" " + alias + " ", StringComparison.Ordinal)))
            {
                return name;
            }
        }
        return null;
    }

    private static string? FindLanguage(string text, params string[] markers)
    {
        // The markers are normalised like the text. The first catalog language whose alias follows
        // any marker wins, whatever its position in the text.
        foreach (var name in AiLanguageCatalog.GetKnownLanguageNames())
        {
            foreach (var alias in AiLanguageCatalog.GetAliases(name).OrderByDescending(value => value.Length))
            {
                if (markers.Any(marker => text.Contains(
                    AiLanguageCatalog.Normalize(marker) + " " + alias,
                    StringComparison.Ordinal)))
                {
                    return name;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Each resolved role is copied under several parameter keys, so readers of any of these names
    /// see the same final value.
    /// </summary>
    private static void ApplyBoundaryAliases(
        AiTaskRequest request,
        ResolvedLanguageContract contract,
        ResolvedClassroomLanguageSettings? classroom,
        ResolvedMaterialLanguageSettings? material)
    {
        request.FinalResolvedLanguageContract = contract;
        request.ResolvedYourLanguage = contract.TeacherFacingLanguage;
        request.ResolvedStudentInstructionLanguage = contract.StudentInstructionLanguage;
        // When no target was set, the content language serves as the target.
        request.ResolvedTargetLanguage = contract.TargetLanguage ?? contract.MaterialContentLanguage;
        request.Parameters["FinalResolvedLanguageContract"] = contract.ToDiagnosticText();
        request.Parameters["ResolvedYourLanguage"] = contract.TeacherFacingLanguage;
        request.Parameters["ResolvedTeacherLanguage"] = contract.TeacherFacingLanguage;
        request.Parameters["ResolvedTeacherFacingLanguage"] = contract.TeacherFacingLanguage;
        request.Parameters["TeacherFacingLanguage"] = contract.TeacherFacingLanguage;
        request.Parameters["ResolvedStudentInstructionLanguage"] = contract.StudentInstructionLanguage;
        request.Parameters["ResolvedInstructionLanguage"] = contract.StudentInstructionLanguage;
        request.Parameters["StudentInstructionLanguage"] = contract.StudentInstructionLanguage;
        request.Parameters["ResolvedStudentTaskLanguage"] = contract.MaterialContentLanguage;
        request.Parameters["ResolvedStudentExerciseLanguage"] = contract.MaterialContentLanguage;
        request.Parameters["StudentTaskLanguage"] = contract.MaterialContentLanguage;
        request.Parameters["StudentExerciseLanguage"] = contract.MaterialContentLanguage;
        request.Parameters["ResolvedStudentResponseLanguage"] = contract.StudentResponseLanguage;
        request.Parameters["TargetLanguage"] = contract.TargetLanguage ?? contract.MaterialContentLanguage;
        request.Parameters["ResolvedTargetLanguage"] = contract.TargetLanguage ?? contract.MaterialContentLanguage;
        request.Parameters["SolutionLanguage"] = contract.SolutionLanguage;
        request.Parameters["ResolvedSolutionLanguage"] = contract.SolutionLanguage;
        // An empty string marks that there is no source language, because parameters store text
        // rather than null.
        request.Parameters["SourceLanguage"] = contract.SourceLanguage ?? string.Empty;
        request.Parameters["LanguageEducationMode"] = contract.LanguageEducationMode.ToString();
        request.Parameters["LanguageEducationModeResolved"] = contract.LanguageEducationMode.ToString();
        request.Parameters["LanguageEducationModeSource"] = contract.LanguageEducationModeSource;
        request.Parameters["LanguageContractIncluded"] = bool.TrueString;
        request.Parameters["LanguageContractRoleBased"] = bool.TrueString;
        // "True" when solutions are in the content language; otherwise the contract is named as
        // the reason they differ.
        request.Parameters["SolutionLanguageDefaultedToStudentExerciseLanguage"] =
            SameLanguage(contract.SolutionLanguage, contract.MaterialContentLanguage).ToString();
        request.Parameters["SolutionLanguageOverrideReason"] = SameLanguage(
            contract.SolutionLanguage,
            contract.MaterialContentLanguage) ? string.Empty : "FinalResolvedLanguageContract";
        request.Parameters["LanguageContractOverrideReason"] =
            "Final authoritative language contract resolved before prompt construction.";
        request.Parameters["ExplicitOutputLanguageRequested"] = contract.ExplicitOverrides.HasAny.ToString();
        request.Parameters["ExplicitOutputLanguage"] = contract.ExplicitOverrides.AllOutputLanguage ?? string.Empty;
        request.Parameters["OutputLanguageOverrideApplied"] = contract.ExplicitOverrides.HasAny.ToString();
        request.Parameters["OutputLanguageOverrideSource"] =
            contract.ExplicitOverrides.HasAny ? "FinalResolvedLanguageContract" : string.Empty;
        // Classroom values are written only on the ResolveAndApply path, because the legacy path
        // passes null here.
        if (classroom is not null)
        {
            request.Parameters["ClassroomYourLanguage"] = classroom.YourLanguage;
            request.Parameters["ClassroomStudentInstructionLanguage"] = classroom.StudentInstructionLanguage;
            request.Parameters["ClassroomTargetLanguage"] = classroom.TargetLanguage;
            request.Parameters["ClassroomLanguageSettingsSource"] = classroom.AggregateSource;
        }
        if (material is not null)
        {
            // The material's language-code overrides are copied back onto the request alongside
            // the resolved names.
            request.YourLanguageCodeOverride = material.YourLanguageCodeOverride;
            request.StudentInstructionLanguageCodeOverride = material.StudentInstructionLanguageCodeOverride;
            request.TargetLanguageCodeOverride = material.TargetLanguageCodeOverride;
            request.Parameters["LanguageSettingResolutionSource"] = material.ResolutionSource;
        }
    }

    /// <summary>
    /// A value counts as concrete when it is non-blank and contains no same-as-subject phrase,
    /// "default" or "classroom language", all matched ignoring case.
    /// </summary>
    private static bool IsConcreteInstructionLanguage(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && !IsSameAsSubjectPreference(value)
        && !value.Contains("default", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("classroom language", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching uses substrings ignoring case, so any value mentioning "target language" counts,
    /// for example.
    /// </summary>
    private static bool IsSameAsSubjectPreference(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && (value.Contains("same as subject", StringComparison.OrdinalIgnoreCase)
            || value.Contains("subject language", StringComparison.OrdinalIgnoreCase)
            || value.Contains("target language", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Spaces, slashes and hyphens are stripped, so "Bilingual/Content" becomes "BilingualContent"
    /// before the case-insensitive enum parse.
    /// </summary>
    private static string NormalizeMode(string? value) =>
        (value ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("/", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// "German" is passed as the fallback, and the null-forgiving uses elsewhere rely on it.
    /// </summary>
    private static string? Language(string? value) => AiLanguageCatalog.ResolveDisplayName(value, "German");

    /// <summary>
    /// Both sides are resolved to display names first, so two spellings that resolve to the same
    /// name compare equal.
    /// </summary>
    private static bool SameLanguage(string? left, string? right) =>
        string.Equals(Language(left), Language(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first non-blank value is returned trimmed, or an empty string if every value is blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// A missing key and a blank value both give null, so the FirstNonEmpty chains move on to the
    /// next candidate.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key) =>
        request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
}
