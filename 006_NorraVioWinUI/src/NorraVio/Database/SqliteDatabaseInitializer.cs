/*
 * Creates or upgrades the application's SQLite database file at start-up so that every table,
 * column and index the rest of the program reads is present. EnsureCreated checks the path, makes
 * the folder, opens a connection, turns on foreign-key enforcement and refuses to go on if certain
 * older student tables exist. Then, in one transaction, it runs the table statements from
 * SchemaStatements, deletes one kind of unlinked context item, adds columns that older files lack
 * through EnsureColumn, and sets up the vault-binding tables. It then creates the indexes, seeds a
 * local profile and sets user_version before committing. Every step can be repeated, so the method
 * is meant to run on each start against new and existing files alike.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace NorraVio.Database;

/// <summary>
/// Static and stateless: every method gets the open connection and, where it writes, the shared
/// transaction as arguments, so nothing is kept between calls. EnsureCreated is the only public
/// entry point. The private helpers assume the order it calls them in: tables first, then columns,
/// then indexes.
/// </summary>
public static class SqliteDatabaseInitializer
{
    private static readonly string[] SchemaStatements =
    [
        @"CREATE TABLE IF NOT EXISTS chat_threads (
    id TEXT PRIMARY KEY,
    title TEXT NOT NULL DEFAULT '',
    model_profile_id TEXT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS chat_messages (
    id TEXT PRIMARY KEY,
    thread_id TEXT NOT NULL,
    role TEXT NOT NULL,
    content TEXT NOT NULL DEFAULT '',
    sequence_number INTEGER NOT NULL,
    status TEXT NOT NULL,
    parent_message_id TEXT NULL,
    generation_metadata_json TEXT NULL,
    is_superseded INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    FOREIGN KEY (thread_id) REFERENCES chat_threads(id) ON DELETE CASCADE,
    FOREIGN KEY (parent_message_id) REFERENCES chat_messages(id) ON DELETE SET NULL
);",
        "CREATE INDEX IF NOT EXISTS idx_chat_threads_updated_at ON chat_threads(updated_at DESC);",
        "CREATE INDEX IF NOT EXISTS idx_chat_messages_thread_sequence ON chat_messages(thread_id, sequence_number);",
        "CREATE INDEX IF NOT EXISTS idx_chat_messages_created_at ON chat_messages(created_at);",
        @"CREATE TABLE IF NOT EXISTS user_profiles (
    id TEXT PRIMARY KEY,
    display_name TEXT NOT NULL,
    ui_language TEXT NOT NULL DEFAULT 'en',
    country_code TEXT,
    region_code TEXT,
    license_tier TEXT NOT NULL,
    default_subject_id TEXT,
    last_subject_id TEXT,
    last_classroom_id TEXT,
    last_sequence_id TEXT,
    last_lesson_id TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS storage_locations (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    label TEXT NOT NULL,
    base_path TEXT NOT NULL,
    storage_type TEXT NOT NULL,
    is_default INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS folder_definitions (
    id TEXT PRIMARY KEY,
    folder_key TEXT NOT NULL UNIQUE,
    default_english_name TEXT NOT NULL,
    localized_name TEXT NOT NULL,
    relative_path_template TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS app_settings (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL UNIQUE,
    theme TEXT NOT NULL DEFAULT 'system',
    assistant_enabled INTEGER NOT NULL DEFAULT 1,
    assistant_tooltips_enabled INTEGER NOT NULL DEFAULT 1,
    offline_only INTEGER NOT NULL DEFAULT 1,
    auto_save_enabled INTEGER NOT NULL DEFAULT 0,
    default_export_format TEXT NOT NULL DEFAULT 'docx',
    default_text_model TEXT,
    default_image_model TEXT,
    default_tts_model TEXT,
    performance_mode TEXT NOT NULL DEFAULT 'balanced',
    storage_location_id TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE,
    FOREIGN KEY (storage_location_id) REFERENCES storage_locations(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS app_preferences (
    id INTEGER PRIMARY KEY CHECK(id = 1),
    preferred_language TEXT,
    preferred_theme TEXT,
    default_country_code TEXT,
    default_authority_region TEXT,
    default_institution_type TEXT,
    default_performance_level TEXT,
    default_lesson_length_minutes INTEGER,
    auto_select_current_school_year INTEGER,
    auto_select_current_term INTEGER,
    preferred_school_year TEXT,
    preferred_term TEXT,
    reopen_last_workspace INTEGER,
    open_files_into_workspace INTEGER,
    persist_non_workspace_context INTEGER,
    clear_workspace_on_exit INTEGER,
    preferred_export_format TEXT,
    ai_provider TEXT,
    ai_base_url TEXT,
    ai_model_name TEXT,
    ai_temperature REAL,
    ai_max_tokens INTEGER,
    ai_max_tokens_material INTEGER,
    ai_max_tokens_worksheet INTEGER,
    ai_max_tokens_lesson INTEGER,
    ai_request_timeout_seconds INTEGER,
    allow_only_eldenor_endpoints INTEGER,
    updated_at TEXT
);",
        @"CREATE TABLE IF NOT EXISTS license_info (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL UNIQUE,
    license_type TEXT NOT NULL,
    license_key_hash TEXT,
    activated_at TEXT,
    valid_until TEXT,
    update_until TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS subjects (
    id TEXT PRIMARY KEY,
    code TEXT NOT NULL UNIQUE,
    display_name TEXT NOT NULL,
    localized_name TEXT NOT NULL,
    subject_group TEXT NOT NULL,
    module_key TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS modules (
    id TEXT PRIMARY KEY,
    module_key TEXT NOT NULL UNIQUE,
    display_name TEXT NOT NULL,
    localized_name TEXT NOT NULL,
    module_type TEXT NOT NULL,
    description TEXT,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS user_module_access (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    module_id TEXT NOT NULL,
    access_type TEXT NOT NULL,
    activated_at TEXT NOT NULL,
    expires_at TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE,
    FOREIGN KEY (module_id) REFERENCES modules(id) ON DELETE CASCADE,
    UNIQUE (user_profile_id, module_id)
);",
        @"CREATE TABLE IF NOT EXISTS curriculum_profiles (
    id TEXT PRIMARY KEY,
    subject_id TEXT NOT NULL,
    country_code TEXT,
    region_code TEXT,
    school_type TEXT,
    grade_level TEXT,
    title TEXT NOT NULL,
    version_label TEXT,
    source_type TEXT NOT NULL,
    source_reference TEXT,
    content_text TEXT,
    metadata_json TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (subject_id) REFERENCES subjects(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS teacher_style_profiles (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    title TEXT NOT NULL,
    tone_preferences TEXT,
    difficulty_preferences TEXT,
    layout_preferences TEXT,
    language_preferences TEXT,
    didactic_preferences TEXT,
    assessment_preferences TEXT,
    notes TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS classrooms (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    name TEXT NOT NULL,
    subject_id TEXT NOT NULL,
    grade_level TEXT,
    school_type TEXT,
    academic_level TEXT NOT NULL,
    country_code TEXT,
    region_code TEXT,
    country TEXT,
    school_authority TEXT,
    institution_type TEXT,
    school_year TEXT,
    term TEXT,
    performance_level TEXT,
    support_profile TEXT,
    language_education_mode TEXT,
    instruction_language TEXT,
    your_language_code TEXT,
    student_instruction_language_code TEXT,
    target_language_code TEXT,
    addressing_mode TEXT,
    formality_level TEXT,
    available_teacher_aids TEXT,
    excluded_teacher_aids TEXT,
    teacher_aids_note TEXT,
    curriculum_profile_id TEXT,
    teacher_style_profile_id TEXT,
    notes TEXT,
    is_archived INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE,
    FOREIGN KEY (subject_id) REFERENCES subjects(id) ON DELETE RESTRICT,
    FOREIGN KEY (curriculum_profile_id) REFERENCES curriculum_profiles(id) ON DELETE SET NULL,
    FOREIGN KEY (teacher_style_profile_id) REFERENCES teacher_style_profiles(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS year_plans (
    id TEXT PRIMARY KEY,
    classroom_id TEXT NOT NULL,
    title TEXT NOT NULL,
    school_year TEXT,
    term_label TEXT,
    curriculum_profile_id TEXT,
    goals_text TEXT,
    overview_text TEXT,
    content_json TEXT,
    status TEXT NOT NULL,
    created_by_ai INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE CASCADE,
    FOREIGN KEY (curriculum_profile_id) REFERENCES curriculum_profiles(id) ON DELETE SET NULL,
    UNIQUE (classroom_id, school_year)
);",
        @"CREATE TABLE IF NOT EXISTS sequences (
    id TEXT PRIMARY KEY,
    classroom_id TEXT,
    subject_id TEXT NOT NULL,
    subject_text TEXT NULL,
    school_year TEXT,
    term TEXT,
    title TEXT NOT NULL,
    theme TEXT,
    goal_text TEXT,
    success_criteria TEXT NULL,
    description_text TEXT,
    start_date TEXT,
    end_date TEXT,
    estimated_lessons_count INTEGER,
    sort_order INTEGER NOT NULL DEFAULT 0,
    status TEXT NOT NULL,
    year_plan_id TEXT,
    notes TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE SET NULL,
    FOREIGN KEY (subject_id) REFERENCES subjects(id) ON DELETE RESTRICT,
    FOREIGN KEY (year_plan_id) REFERENCES year_plans(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS lesson_plans (
    id TEXT PRIMARY KEY,
    sequence_id TEXT NOT NULL,
    title TEXT NOT NULL,
    lesson_index INTEGER NOT NULL,
    lesson_date TEXT,
    duration_minutes INTEGER,
    entry_phase TEXT,
    instruction_phase TEXT,
    practice_phase TEXT,
    closing_phase TEXT,
    homework_text TEXT,
    time_notes TEXT,
    content_json TEXT,
    created_by_ai INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (sequence_id) REFERENCES sequences(id) ON DELETE CASCADE,
    UNIQUE (sequence_id, lesson_index)
);",
        @"CREATE TABLE IF NOT EXISTS sequence_plan_rows (
    id TEXT PRIMARY KEY,
    sequence_id TEXT NOT NULL,
    sort_order INTEGER NOT NULL,
    date TEXT NULL,
    lesson_name TEXT NULL,
    objective TEXT NULL,
    materials TEXT NULL,
    lesson_id TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (sequence_id) REFERENCES sequences(id) ON DELETE CASCADE,
    FOREIGN KEY (lesson_id) REFERENCES teaching_lessons(id) ON DELETE SET NULL
);",
        "CREATE INDEX IF NOT EXISTS idx_sequence_plan_rows_sequence_id\n    ON sequence_plan_rows(sequence_id);",
        "CREATE INDEX IF NOT EXISTS idx_sequence_plan_rows_sequence_sort\n    ON sequence_plan_rows(sequence_id, sort_order);",
        @"CREATE TABLE IF NOT EXISTS teaching_lessons (
    id TEXT PRIMARY KEY,
    classroom_id TEXT NULL,
    sequence_id TEXT NULL,
    title TEXT NOT NULL,
    lesson_date TEXT NULL,
    school_year TEXT NULL,
    term TEXT NULL,
    length_minutes INTEGER NOT NULL DEFAULT 45,
    learning_objectives TEXT NULL,
    success_criteria TEXT NULL,
    notes TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE SET NULL,
    FOREIGN KEY (sequence_id) REFERENCES sequences(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS teaching_worksheets (
    id TEXT PRIMARY KEY,
    classroom_id TEXT NULL,
    sequence_id TEXT NULL,
    lesson_id TEXT NULL,
    title TEXT NOT NULL,
    worksheet_type TEXT NOT NULL,
    worksheet_date TEXT NULL,
    school_year TEXT NULL,
    term TEXT NULL,
    length_minutes INTEGER NOT NULL DEFAULT 45,
    learning_objectives TEXT NULL,
    evaluation_objectives TEXT NULL,
    notes TEXT NULL,
    include_sources INTEGER NOT NULL DEFAULT 0,
    points_per_answer INTEGER NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE SET NULL,
    FOREIGN KEY (sequence_id) REFERENCES sequences(id) ON DELETE SET NULL,
    FOREIGN KEY (lesson_id) REFERENCES teaching_lessons(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS worksheet_source_references (
    id TEXT PRIMARY KEY,
    worksheet_id TEXT NOT NULL,
    source_id TEXT NOT NULL,
    source_title TEXT NULL,
    is_included INTEGER NOT NULL DEFAULT 1,
    content_selection_mode TEXT NOT NULL DEFAULT 'RelevantExcerpt',
    selected_segment_ids_json TEXT NULL,
    selected_text_range TEXT NULL,
    render_representation TEXT NOT NULL,
    display_order INTEGER NOT NULL DEFAULT 0,
    teacher_edited_heading TEXT NULL,
    attribution_override TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (worksheet_id) REFERENCES teaching_worksheets(id) ON DELETE CASCADE
);",
        "CREATE INDEX IF NOT EXISTS idx_worksheet_source_references_worksheet\n    ON worksheet_source_references(worksheet_id, display_order);",
        @"CREATE TABLE IF NOT EXISTS worksheet_sections (
    id TEXT PRIMARY KEY,
    worksheet_id TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    section_type TEXT NULL,
    title TEXT NULL,
    instructions TEXT NULL,
    content TEXT NULL,
    material_id TEXT NULL,
    points INTEGER NULL,
    item_limit INTEGER NULL,
    item_selection TEXT NULL,
    solution_reference_id TEXT NULL,
    solution_reference TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (worksheet_id) REFERENCES teaching_worksheets(id) ON DELETE CASCADE,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS text_extraction_jobs (
    id TEXT PRIMARY KEY,
    source_kind TEXT NOT NULL,
    source_reference_id TEXT NOT NULL,
    evaluation_id TEXT NULL,
    student_work_item_id TEXT NULL,
    status TEXT NOT NULL,
    provider TEXT NOT NULL,
    file_name TEXT NULL,
    mime_type TEXT NULL,
    error_message TEXT NULL,
    warnings TEXT NULL,
    created_at TEXT NOT NULL,
    started_at TEXT NULL,
    completed_at TEXT NULL
);",
        @"CREATE TABLE IF NOT EXISTS privacy_pass_reports (
    id TEXT PRIMARY KEY,
    source_context_item_id TEXT NOT NULL,
    evaluation_id TEXT NULL,
    success INTEGER NOT NULL,
    contains_student_data INTEGER NOT NULL,
    contains_sensitive_support_data INTEGER NOT NULL,
    detected_item_count INTEGER NOT NULL,
    redaction_categories TEXT NULL,
    warnings TEXT NULL,
    status_message TEXT NULL,
    input_content_hash TEXT NULL,
    filtered_content_hash TEXT NULL,
    engine_version TEXT NULL,
    rule_set_version TEXT NULL,
    category_counts_json TEXT NULL,
    manual_edits_hash TEXT NULL,
    completed_at_utc TEXT NULL,
    created_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS lesson_plan_items (
    id TEXT PRIMARY KEY,
    lesson_id TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    time_mark TEXT NULL,
    stage TEXT NULL,
    activity TEXT NULL,
    material TEXT NULL,
    material_id TEXT NULL,
    activity_references_json TEXT NULL,
    social_form TEXT NULL,
    teacher_aids TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (lesson_id) REFERENCES teaching_lessons(id) ON DELETE CASCADE,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS lesson_plan_item_materials (
    id TEXT PRIMARY KEY,
    lesson_plan_item_id TEXT NOT NULL,
    material_id TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    role TEXT NULL,
    note TEXT NULL,
    created_at TEXT NULL,
    updated_at TEXT NULL,
    FOREIGN KEY (lesson_plan_item_id) REFERENCES lesson_plan_items(id) ON DELETE CASCADE,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE CASCADE
);",
        "CREATE INDEX IF NOT EXISTS idx_lesson_plan_item_materials_item_id\n    ON lesson_plan_item_materials(lesson_plan_item_id);",
        "CREATE INDEX IF NOT EXISTS idx_lesson_plan_item_materials_material_id\n    ON lesson_plan_item_materials(material_id);",
        @"CREATE TABLE IF NOT EXISTS materials (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    classroom_id TEXT,
    sequence_id TEXT NULL,
    lesson_id TEXT NULL,
    subject_id TEXT NOT NULL,
    school_year TEXT,
    title TEXT NOT NULL,
    material_type TEXT NOT NULL,
    studio_material_type TEXT,
    target_group TEXT,
    length TEXT,
    tone TEXT,
    learning_objective TEXT NULL,
    source_type TEXT NOT NULL,
    language_code TEXT,
    content_text TEXT,
    summary_text TEXT,
    source_url TEXT,
    source_path TEXT,
    ocr_confidence REAL,
    tags_json TEXT,
    metadata_json TEXT,
    source_material_id TEXT NULL,
    variation_kind TEXT NULL,
    variation_instructions TEXT NULL,
    is_archived INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE SET NULL,
    FOREIGN KEY (sequence_id) REFERENCES sequences(id) ON DELETE SET NULL,
    FOREIGN KEY (lesson_id) REFERENCES teaching_lessons(id) ON DELETE SET NULL,
    FOREIGN KEY (source_material_id) REFERENCES materials(id) ON DELETE SET NULL,
    FOREIGN KEY (subject_id) REFERENCES subjects(id) ON DELETE RESTRICT
);",
        @"CREATE TABLE IF NOT EXISTS material_chunks (
    id TEXT PRIMARY KEY,
    material_id TEXT NOT NULL,
    chunk_index INTEGER NOT NULL,
    title TEXT,
    content_text TEXT NOT NULL,
    keywords_json TEXT,
    estimated_level TEXT,
    page_reference TEXT,
    created_at TEXT NOT NULL,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE CASCADE,
    UNIQUE (material_id, chunk_index)
);",
        @"CREATE TABLE IF NOT EXISTS prepared_material_segments (
    id TEXT PRIMARY KEY,
    material_id TEXT NOT NULL,
    title TEXT NOT NULL DEFAULT '',
    sort_order INTEGER NOT NULL DEFAULT 0,
    role TEXT NOT NULL DEFAULT 'ContentSource',
    text_start INTEGER NULL,
    text_length INTEGER NULL,
    transcript_reference TEXT NULL,
    original_asset_reference TEXT NULL,
    page_reference TEXT NULL,
    crop_reference TEXT NULL,
    summary TEXT NOT NULL DEFAULT '',
    topic_tags_json TEXT NULL,
    concept_tags_json TEXT NULL,
    learning_objective_hints TEXT NULL,
    review_state TEXT NOT NULL DEFAULT 'Proposed',
    is_teacher_edited INTEGER NOT NULL DEFAULT 0,
    is_pinned INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE INDEX IF NOT EXISTS idx_prepared_material_segments_material
    ON prepared_material_segments(material_id, sort_order);",
        @"CREATE TABLE IF NOT EXISTS material_parts (
    id TEXT PRIMARY KEY,
    material_id TEXT NOT NULL,
    part_kind TEXT NOT NULL,
    title TEXT NULL,
    content TEXT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE CASCADE
);",
        "CREATE INDEX IF NOT EXISTS idx_material_parts_material_id\n    ON material_parts(material_id);",
        @"CREATE TABLE IF NOT EXISTS material_collections (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    classroom_id TEXT,
    subject_id TEXT,
    title TEXT NOT NULL,
    description TEXT,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE SET NULL,
    FOREIGN KEY (subject_id) REFERENCES subjects(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS material_collection_items (
    id TEXT PRIMARY KEY,
    collection_id TEXT NOT NULL,
    material_id TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    FOREIGN KEY (collection_id) REFERENCES material_collections(id) ON DELETE CASCADE,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE CASCADE,
    UNIQUE (collection_id, material_id)
);",
        @"CREATE TABLE IF NOT EXISTS context_items (
    id TEXT PRIMARY KEY,
    display_name TEXT NOT NULL,
    scope_kind TEXT NOT NULL,
    scope_id TEXT NULL,
    rubric_key TEXT NOT NULL,
    source_kind TEXT NOT NULL,
    availability_state TEXT NOT NULL,
    processing_state TEXT NOT NULL,
    use_mode TEXT NOT NULL,
    file_path TEXT NULL,
    mime_type TEXT NULL,
    token_estimate INTEGER NOT NULL DEFAULT 0,
    summary TEXT NULL,
    description_line1 TEXT NULL,
    description_line2 TEXT NULL,
    processing_message TEXT NULL,
    metadata_json TEXT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    processed_at TEXT NULL
);",
        @"CREATE TABLE IF NOT EXISTS context_item_data (
    id TEXT PRIMARY KEY,
    context_item_id TEXT NOT NULL,
    extracted_text TEXT NULL,
    transcript_text TEXT NULL,
    extracted_preview TEXT NULL,
    summary TEXT NULL,
    content_kind TEXT NOT NULL,
    token_estimate INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (context_item_id) REFERENCES context_items(id) ON DELETE CASCADE,
    UNIQUE (context_item_id)
);",
        @"CREATE TABLE IF NOT EXISTS context_source_representations (
    representation_id TEXT PRIMARY KEY,
    context_item_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    content TEXT NULL,
    content_reference TEXT NULL,
    parent_representation_id TEXT NULL,
    source_fingerprint TEXT NOT NULL DEFAULT '',
    content_hash TEXT NOT NULL DEFAULT '',
    producer_kind TEXT NOT NULL,
    producer_identity TEXT NOT NULL DEFAULT '',
    processing_method TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    processing_state TEXT NOT NULL,
    review_state TEXT NOT NULL,
    teacher_edited INTEGER NOT NULL DEFAULT 0,
    teacher_reviewed_at_utc TEXT NULL,
    version INTEGER NOT NULL DEFAULT 1,
    is_preferred INTEGER NOT NULL DEFAULT 0,
    is_stale INTEGER NOT NULL DEFAULT 0,
    metadata_json TEXT NOT NULL DEFAULT '{}',
    FOREIGN KEY (context_item_id) REFERENCES context_items(id) ON DELETE CASCADE,
    FOREIGN KEY (parent_representation_id) REFERENCES context_source_representations(representation_id) ON DELETE SET NULL
);",
        "CREATE INDEX IF NOT EXISTS idx_context_source_representations_item\n    ON context_source_representations(context_item_id, is_preferred DESC, version DESC);",
        @"CREATE TABLE IF NOT EXISTS context_source_links (
    link_id TEXT PRIMARY KEY,
    context_item_id TEXT NOT NULL,
    link_kind TEXT NOT NULL,
    target_id TEXT NOT NULL,
    representation_id TEXT NULL,
    usage_type TEXT NOT NULL DEFAULT '',
    usage_extent TEXT NOT NULL DEFAULT 'EntireSource',
    content_hash TEXT NOT NULL DEFAULT '',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    is_deleted INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (context_item_id) REFERENCES context_items(id) ON DELETE RESTRICT,
    FOREIGN KEY (representation_id) REFERENCES context_source_representations(representation_id) ON DELETE SET NULL
);",
        "CREATE INDEX IF NOT EXISTS idx_context_source_links_source\n    ON context_source_links(context_item_id, is_deleted, link_kind);",
        "CREATE INDEX IF NOT EXISTS idx_context_source_links_target\n    ON context_source_links(target_id, is_deleted, link_kind);",
        "CREATE INDEX IF NOT EXISTS idx_context_items_scope_updated\n    ON context_items(scope_kind, scope_id, updated_at DESC);",
        "CREATE INDEX IF NOT EXISTS idx_context_items_rubric_scope\n    ON context_items(rubric_key, scope_kind, scope_id);",
        "CREATE INDEX IF NOT EXISTS idx_materials_active_updated\n    ON materials(is_archived, updated_at DESC, created_at DESC);",
        "CREATE INDEX IF NOT EXISTS idx_materials_classroom_active_updated\n    ON materials(classroom_id, is_archived, updated_at DESC);",
        "CREATE INDEX IF NOT EXISTS idx_materials_sequence_active_updated\n    ON materials(sequence_id, is_archived, updated_at DESC);",
        "CREATE INDEX IF NOT EXISTS idx_materials_lesson_active_updated\n    ON materials(lesson_id, is_archived, updated_at DESC);",
        @"CREATE TABLE IF NOT EXISTS material_revisions (
    material_id TEXT PRIMARY KEY,
    baseline_content_text TEXT NULL,
    current_content_text TEXT NULL,
    revision_number INTEGER NOT NULL DEFAULT 1,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    FOREIGN KEY (material_id) REFERENCES materials(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS recent_teaching_contexts (
    id TEXT PRIMARY KEY,
    classroom_id TEXT NULL,
    classroom_name TEXT NULL,
    subject TEXT NULL,
    grade_level TEXT NULL,
    sequence_id TEXT NULL,
    sequence_title TEXT NULL,
    lesson_id TEXT NULL,
    lesson_title TEXT NULL,
    last_workspace_tag TEXT NULL,
    last_used_at TEXT NOT NULL
);",
        "CREATE TABLE IF NOT EXISTS context_item_exclusions (\n    id TEXT PRIMARY KEY COLLATE NOCASE\n);",
        @"CREATE TABLE IF NOT EXISTS report_projects (
    id TEXT PRIMARY KEY,
    report_type TEXT NOT NULL,
    classroom_id TEXT NOT NULL,
    report_date TEXT NOT NULL,
    encrypted_payload_ref TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE RESTRICT
);",
        "CREATE INDEX IF NOT EXISTS ix_report_projects_classroom_updated ON report_projects(classroom_id, updated_at DESC);",
        @"CREATE TABLE IF NOT EXISTS layout_templates (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL,
    localized_name TEXT NOT NULL,
    template_type TEXT NOT NULL,
    file_reference TEXT,
    is_free_available INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);",
        @"CREATE TABLE IF NOT EXISTS artifacts (
    id TEXT PRIMARY KEY,
    user_profile_id TEXT NOT NULL,
    classroom_id TEXT,
    subject_id TEXT NOT NULL,
    school_year TEXT,
    sequence_id TEXT,
    lesson_plan_id TEXT,
    artifact_type TEXT NOT NULL,
    title TEXT NOT NULL,
    status TEXT NOT NULL,
    version_number INTEGER NOT NULL DEFAULT 1,
    parent_artifact_id TEXT,
    content_json TEXT,
    plain_text_preview TEXT,
    created_by_ai INTEGER NOT NULL DEFAULT 0,
    is_archived INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (user_profile_id) REFERENCES user_profiles(id) ON DELETE CASCADE,
    FOREIGN KEY (classroom_id) REFERENCES classrooms(id) ON DELETE SET NULL,
    FOREIGN KEY (subject_id) REFERENCES subjects(id) ON DELETE RESTRICT,
    FOREIGN KEY (sequence_id) REFERENCES sequences(id) ON DELETE SET NULL,
    FOREIGN KEY (lesson_plan_id) REFERENCES lesson_plans(id) ON DELETE SET NULL,
    FOREIGN KEY (parent_artifact_id) REFERENCES artifacts(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS activities (
    id TEXT PRIMARY KEY,
    artifact_id TEXT NOT NULL,
    activity_category TEXT NOT NULL,
    activity_subtype TEXT,
    instruction_text TEXT,
    prompt_text TEXT,
    answer_schema_json TEXT,
    difficulty_level TEXT,
    estimated_duration_minutes INTEGER,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (artifact_id) REFERENCES artifacts(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS worksheets (
    id TEXT PRIMARY KEY,
    artifact_id TEXT NOT NULL UNIQUE,
    worksheet_mode TEXT NOT NULL,
    difficulty_level TEXT,
    estimated_duration_minutes INTEGER,
    layout_template_id TEXT,
    contains_answer_key INTEGER NOT NULL DEFAULT 0,
    contains_scoring INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (artifact_id) REFERENCES artifacts(id) ON DELETE CASCADE,
    FOREIGN KEY (layout_template_id) REFERENCES layout_templates(id) ON DELETE SET NULL
);",
        @"CREATE TABLE IF NOT EXISTS artifact_files (
    id TEXT PRIMARY KEY,
    artifact_id TEXT NOT NULL,
    storage_location_id TEXT NOT NULL,
    folder_definition_id TEXT NOT NULL,
    file_role TEXT NOT NULL,
    file_name TEXT NOT NULL,
    relative_path TEXT NOT NULL,
    absolute_path_cached TEXT,
    file_format TEXT NOT NULL,
    mime_type TEXT,
    file_size_bytes INTEGER,
    checksum TEXT,
    version_number INTEGER NOT NULL DEFAULT 1,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (artifact_id) REFERENCES artifacts(id) ON DELETE CASCADE,
    FOREIGN KEY (storage_location_id) REFERENCES storage_locations(id) ON DELETE RESTRICT,
    FOREIGN KEY (folder_definition_id) REFERENCES folder_definitions(id) ON DELETE RESTRICT,
    UNIQUE (storage_location_id, relative_path)
);",
        @"CREATE TABLE IF NOT EXISTS artifact_source_links (
    id TEXT PRIMARY KEY,
    artifact_id TEXT NOT NULL,
    source_type TEXT NOT NULL,
    source_id TEXT NOT NULL,
    role TEXT NOT NULL,
    created_at TEXT NOT NULL,
    FOREIGN KEY (artifact_id) REFERENCES artifacts(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS evaluation_templates (
    id TEXT PRIMARY KEY,
    artifact_id TEXT NOT NULL,
    template_type TEXT NOT NULL,
    content_json TEXT NOT NULL,
    created_by_ai INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (artifact_id) REFERENCES artifacts(id) ON DELETE CASCADE
);",
        @"CREATE TABLE IF NOT EXISTS activity_solutions (
    id TEXT PRIMARY KEY,
    activity_id TEXT NOT NULL UNIQUE,
    solution_text TEXT,
    expected_answer_json TEXT,
    scoring_hint_text TEXT,
    created_by_ai INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    FOREIGN KEY (activity_id) REFERENCES activities(id) ON DELETE CASCADE
);"
    ];

    /// <summary>
    /// Takes a file path, relative or absolute. It throws on a blank path, when older student
    /// tables are found, or when any schema statement fails. Because all writes share one
    /// transaction, a failure rolls back every change made in that call and leaves the file as it
    /// was before.
    /// </summary>
    public static void EnsureCreated(string databasePath)
    {
        // Whitespace-only input is rejected along with null and empty, so "   " throws here and
        // never reaches Path or SQLite.
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new ArgumentException("Database path must not be empty.", nameof(databasePath));
        }

        // For a bare file name such as "app.db" the directory part is empty. The guard then skips
        // creation, and the file is later resolved against the current directory.
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // Creates every missing folder along the path and does nothing when the folder already
            // exists, so repeated starts are fine.
            Directory.CreateDirectory(directory);
        }

        // ReadWriteCreate lets SQLite create the file on first use. GetFullPath turns a relative
        // path into an absolute one against the process's current directory, so the connection
        // string never holds a relative data source.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.GetFullPath(databasePath),
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = 5
        };

        // The using declaration closes the connection at the end of the method, also when one of
        // the exceptions below is thrown.
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        Execute(connection, "PRAGMA foreign_keys = ON;");
        // Waits up to 5000 ms for a lock held by another connection before failing, matching the
        // 5-second DefaultTimeout set on the builder.
        Execute(connection, "PRAGMA busy_timeout = 5000;");
        // Runs outside the transaction and before any write. A file that still has any one of the
        // three listed tables is left untouched, and the caller gets an exception instead of a
        // schema upgrade.
        if (HasLegacyStudentSchema(connection))
            throw new InvalidOperationException("Student data boundary migration is required before this teaching database can be opened.");

        using var transaction = connection.BeginTransaction();
        // First pass: only CREATE TABLE statements, in array order. Index statements are held back
        // because an index may name a column that EnsureColumn has not added yet to an older
        // table.
        foreach (var statement in SchemaStatements.Where(static statement => !IsIndexStatement(statement)))
        {
            Execute(connection, statement, transaction);
        }

        // This runs on every start and removes context items that match both values exactly and
        // have no row in context_source_links, whose RESTRICT rule would block their delete.
        // Running it again is harmless, because rows already removed are not matched a second
        // time. It has to run after the table statements, so that context_items exists even on a
        // new file.
        Execute(connection, "DELETE FROM context_items WHERE source_kind = 'Lesson' AND description_line1 = 'Lesson reference' AND NOT EXISTS (SELECT 1 FROM context_source_links WHERE context_source_links.context_item_id = context_items.id);", transaction);
        EnsureColumn(connection, transaction, "user_profiles", "last_lesson_id", "TEXT NULL");
        // subject_text is not in the materials CREATE TABLE text, so this ALTER runs on every new
        // file as well as on older ones.
        EnsureColumn(connection, transaction, "materials", "subject_text", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "studio_material_type", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "target_group", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "length", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "tone", "TEXT NULL");
        // materials.sequence_id and lesson_id must exist before the second pass, because
        // idx_materials_sequence_active_updated and idx_materials_lesson_active_updated index
        // them. On an older materials table that lacks them, creating those indexes first would
        // fail.
        EnsureColumn(connection, transaction, "materials", "sequence_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "lesson_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "learning_objective", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "source_material_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "variation_kind", "TEXT NULL");
        EnsureColumn(connection, transaction, "materials", "variation_instructions", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "country", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "school_authority", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "institution_type", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "term", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "performance_level", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "support_profile", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "language_education_mode", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "instruction_language", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "your_language_code", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "student_instruction_language_code", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "target_language_code", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "addressing_mode", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "formality_level", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "available_teacher_aids", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "excluded_teacher_aids", "TEXT NULL");
        EnsureColumn(connection, transaction, "classrooms", "teacher_aids_note", "TEXT NULL");
        EnsureColumn(connection, transaction, "sequences", "subject_text", "TEXT NULL");
        EnsureColumn(connection, transaction, "sequences", "term", "TEXT NULL");
        // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given. With
        // DEFAULT 0, every existing sequences row reads sort_order 0 after the upgrade.
        EnsureColumn(connection, transaction, "sequences", "sort_order", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "sequences", "success_criteria", "TEXT NULL");
        // The empty-string default exists only to satisfy the NOT NULL rule for an added column.
        // Existing rows then carry sequence_id '', which matches no sequences row, and it is not
        // checked by foreign-key enforcement for rows that are not written.
        EnsureColumn(connection, transaction, "sequence_plan_rows", "sequence_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "sort_order", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "date", "TEXT NULL");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "lesson_name", "TEXT NULL");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "objective", "TEXT NULL");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "materials", "TEXT NULL");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "lesson_id", "TEXT NULL");
        // created_at and updated_at use the same '' default, so upgraded rows have empty
        // timestamps rather than NULL. Code that parses these columns has to allow for that.
        EnsureColumn(connection, transaction, "sequence_plan_rows", "created_at", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "sequence_plan_rows", "updated_at", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "lesson_plan_items", "material_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "lesson_plan_items", "activity_references_json", "TEXT NULL");
        EnsureColumn(connection, transaction, "lesson_plan_item_materials", "role", "TEXT NULL");
        EnsureColumn(connection, transaction, "lesson_plan_item_materials", "note", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_lessons", "success_criteria", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "classroom_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "sequence_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "lesson_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "title", "TEXT NOT NULL DEFAULT ''");
        // Existing teaching_worksheets rows get 'Worksheet' as their type, and length_minutes
        // below gets 45. Both match the defaults in the CREATE TABLE text, so old and new rows
        // agree.
        EnsureColumn(connection, transaction, "teaching_worksheets", "worksheet_type", "TEXT NOT NULL DEFAULT 'Worksheet'");
        EnsureColumn(connection, transaction, "teaching_worksheets", "worksheet_date", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "school_year", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "term", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "length_minutes", "INTEGER NOT NULL DEFAULT 45");
        EnsureColumn(connection, transaction, "teaching_worksheets", "learning_objectives", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "evaluation_objectives", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "notes", "TEXT NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "include_sources", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "teaching_worksheets", "points_per_answer", "INTEGER NULL");
        EnsureColumn(connection, transaction, "teaching_worksheets", "created_at", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "teaching_worksheets", "updated_at", "TEXT NOT NULL DEFAULT ''");
        // worksheet_sections columns are re-checked one by one. For example, a table that has only
        // id gets all fourteen listed columns, with worksheet_id '' and sort_order 0 on its
        // existing rows.
        EnsureColumn(connection, transaction, "worksheet_sections", "worksheet_id", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "worksheet_sections", "sort_order", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(connection, transaction, "worksheet_sections", "section_type", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "title", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "instructions", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "content", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "material_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "points", "INTEGER NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "item_limit", "INTEGER NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "item_selection", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "solution_reference_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "solution_reference", "TEXT NULL");
        EnsureColumn(connection, transaction, "worksheet_sections", "created_at", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "worksheet_sections", "updated_at", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "input_content_hash", "TEXT NULL");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "filtered_content_hash", "TEXT NULL");
        // redaction_context_hash is not in the privacy_pass_reports CREATE TABLE text, so it is
        // always added through this call, including on a new file.
        EnsureColumn(connection, transaction, "privacy_pass_reports", "redaction_context_hash", "TEXT NULL");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "engine_version", "TEXT NULL");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "rule_set_version", "TEXT NULL");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "category_counts_json", "TEXT NULL");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "manual_edits_hash", "TEXT NULL");
        EnsureColumn(connection, transaction, "privacy_pass_reports", "completed_at_utc", "TEXT NULL");
        // Runs inside the shared transaction, so the vault tables and their seed row commit or
        // roll back together with the rest of the schema.
        EnsureStudentVaultBinding(connection, transaction);
        // The app_preferences columns up to allow_only_eldenor_endpoints are already in its CREATE
        // TABLE text. The calls from word_export_formatting_preset onward add columns that exist
        // only here, so the full column set of this table is the CREATE TABLE text plus this list.
        EnsureColumn(connection, transaction, "app_preferences", "preferred_language", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "preferred_theme", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "default_country_code", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "default_authority_region", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "default_institution_type", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "default_performance_level", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "default_lesson_length_minutes", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "auto_select_current_school_year", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "auto_select_current_term", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "preferred_school_year", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "preferred_term", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "reopen_last_workspace", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "open_files_into_workspace", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "persist_non_workspace_context", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "clear_workspace_on_exit", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "preferred_export_format", "TEXT");
        // These word_export and later preference columns are created through ALTER on every new
        // file. A new preference column must be added to this list, or else to the CREATE TABLE
        // text together with a call here for older files.
        EnsureColumn(connection, transaction, "app_preferences", "word_export_formatting_preset", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "word_export_body_font_size", "REAL");
        EnsureColumn(connection, transaction, "app_preferences", "word_export_heading_font_size", "REAL");
        EnsureColumn(connection, transaction, "app_preferences", "word_export_line_spacing", "REAL");
        EnsureColumn(connection, transaction, "app_preferences", "preferred_lesson_plan_detail_level", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "ai_provider", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "ai_base_url", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "ai_model_name", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "ai_temperature", "REAL");
        EnsureColumn(connection, transaction, "app_preferences", "ai_max_tokens", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "ai_max_tokens_material", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "ai_max_tokens_worksheet", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "ai_max_tokens_lesson", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "ai_request_timeout_seconds", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "allow_only_eldenor_endpoints", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "preferred_name", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "local_http_api_supports_image_understanding", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "local_http_context_window", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "local_http_gpu_offload_layers", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "local_http_top_p", "REAL");
        EnsureColumn(connection, transaction, "app_preferences", "local_http_repeat_penalty", "REAL");
        EnsureColumn(connection, transaction, "app_preferences", "local_http_seed", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "ai_processing_mode", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "ai_connection_status", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "llama_cpp_settings_json", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "ai_pipeline_preferences_json", "TEXT");
        EnsureColumn(connection, transaction, "app_preferences", "require_privacy_pass_for_api_student_ai", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "require_privacy_pass_for_controlled_local_runner_student_ai", "INTEGER");
        EnsureColumn(connection, transaction, "app_preferences", "updated_at", "TEXT");
        // recent_teaching_contexts columns are checked against the CREATE TABLE text, and each
        // call only matters for a table created before that column was part of it.
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "classroom_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "classroom_name", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "subject", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "grade_level", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "sequence_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "sequence_title", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "lesson_id", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "lesson_title", "TEXT NULL");
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "last_workspace_tag", "TEXT NULL");
        // last_used_at is NOT NULL, so it needs the '' default to be added to a table that already
        // has rows.
        EnsureColumn(connection, transaction, "recent_teaching_contexts", "last_used_at", "TEXT NOT NULL DEFAULT ''");

        // Second pass: indexes run only after every column they name is present. An index
        // statement placed in SchemaStatements is picked up here automatically, as long as its
        // text starts with CREATE INDEX or CREATE UNIQUE INDEX.
        foreach (var statement in SchemaStatements.Where(IsIndexStatement))
        {
            Execute(connection, statement, transaction);
        }

        // Seeds a profile only on an empty user_profiles table. It runs after the profile columns
        // are ensured, so the INSERT's column list, which includes last_lesson_id, is valid on
        // upgraded files.
        EnsureLocalUserProfile(connection, transaction);
        // Raises the stored schema number to 2 when lower and leaves a higher number untouched.
        EnsureUserVersion(connection, transaction);
        // Only this call keeps the work. If anything above throws, the transaction is disposed
        // without a commit and every change from this run is rolled back.
        transaction.Commit();

        WriteSchemaDiagnostics(connection);
    }

    /// <summary>
    /// Creates the single-row vault binding table and the per-entity reference table with its two
    /// indexes, using one command that holds several statements that run in order.
    /// </summary>
    private static void EnsureStudentVaultBinding(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // CHECK(singleton=1) with singleton as primary key allows at most one row. INSERT OR
        // IGNORE writes it only on the first run: binding_schema_version 2, a NULL vault id, and
        // the current time. On later runs the key conflict skips the insert, so any value set
        // since is kept. student_vault_references is keyed by (entity_kind, entity_id), and each
        // vault_reference value may appear only once.
        command.CommandText = @"CREATE TABLE IF NOT EXISTS student_vault_binding (
    singleton INTEGER PRIMARY KEY CHECK(singleton=1),
    expected_student_vault_id TEXT NULL,
    binding_schema_version INTEGER NOT NULL,
    updated_at_utc TEXT NOT NULL);
INSERT OR IGNORE INTO student_vault_binding(
    singleton, expected_student_vault_id, binding_schema_version, updated_at_utc)
VALUES(1,NULL,2,$now);
CREATE TABLE IF NOT EXISTS student_vault_references (
    entity_kind TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    vault_reference TEXT NOT NULL UNIQUE,
    scope_a_id TEXT NULL,
    scope_b_id TEXT NULL,
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    PRIMARY KEY(entity_kind, entity_id));
CREATE INDEX IF NOT EXISTS idx_student_vault_references_scope_a
    ON student_vault_references(entity_kind, scope_a_id);
CREATE INDEX IF NOT EXISTS idx_student_vault_references_scope_b
    ON student_vault_references(entity_kind, scope_b_id);";
        // Round-trip "O" format in UTC under the invariant culture, giving a sortable ISO 8601
        // text ending in Z regardless of the machine's locale.
        command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Ensures the database has at least one user profile, so code that looks up the current
    /// profile always finds a row after start-up.
    /// </summary>
    private static void EnsureLocalUserProfile(SqliteConnection connection, SqliteTransaction transaction)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT COUNT(*) FROM user_profiles;";
            // Any existing row, whatever its values, counts as enough. With two profiles the count
            // is 2 and nothing is inserted; only a count of 0 falls through to the insert.
            if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            {
                return;
            }
        }

        // Both created_at and updated_at get this one value, so a new profile starts with equal
        // timestamps.
        var now = DateTime.UtcNow.ToString("O");
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        // The seed profile uses fixed values: display name 'Local Teacher', language 'en', tier
        // 'Free', and NULL for every location and last-used reference.
        insert.CommandText = @"INSERT INTO user_profiles
(id, display_name, ui_language, country_code, region_code, license_tier,
 default_subject_id, last_subject_id, last_classroom_id, last_sequence_id, last_lesson_id, created_at, updated_at)
VALUES
($id, 'Local Teacher', 'en', NULL, NULL, 'Free',
 NULL, NULL, NULL, NULL, NULL, $now, $now);";
        // "N" formats the Guid as 32 hex digits with no hyphens, which becomes the profile's
        // primary key.
        insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
        insert.Parameters.AddWithValue("$now", now);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads SQLite's user_version header field inside the transaction and raises it, so the change
    /// commits with the schema.
    /// </summary>
    private static void EnsureUserVersion(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA user_version;";
        var current = Convert.ToInt32(command.ExecuteScalar());
        // Only raises the number: 0 or 1 becomes 2, while 2 or higher stays as it is. Running this
        // against a file marked 3 leaves it at 3.
        if (current < 2) Execute(connection, "PRAGMA user_version = 2;", transaction);
    }

    /// <summary>
    /// Looks for any of three table names in sqlite_master. Finding even one of them returns true,
    /// and EnsureCreated then stops before making any change.
    /// </summary>
    private static bool HasLegacyStudentSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT COUNT(*) FROM sqlite_master
WHERE type = 'table'
  AND name IN ('student_profiles', 'student_work_items', 'teaching_evaluations');";
        // COUNT(*) can be 0 to 3 here. Any value above 0 means at least one listed table exists.
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    private static void WriteSchemaDiagnostics(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
        }
    }

    private static void Execute(SqliteConnection connection, string commandText, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = commandText;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A statement counts as an index when, after leading whitespace, it starts with CREATE INDEX
    /// or CREATE UNIQUE INDEX in any letter case. Everything else, including CREATE TABLE, goes to
    /// the first pass.
    /// </summary>
    private static bool IsIndexStatement(string statement) =>
        statement.TrimStart().StartsWith("CREATE INDEX", StringComparison.OrdinalIgnoreCase) ||
        statement.TrimStart().StartsWith("CREATE UNIQUE INDEX", StringComparison.OrdinalIgnoreCase);

    private static void EnsureColumn(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table and column names are put into the SQL text directly, because SQLite does not
        // accept bound parameters for identifiers. Every caller passes fixed literals.
        command.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Column 1 of table_info is the column name. The comparison ignores case, as SQLite
            // identifiers do, so an existing "Title" column stops "title" from being added a
            // second time.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // The definition text is appended as given, so its NOT NULL and DEFAULT parts decide what
        // existing rows hold. NOT NULL without a non-null default would make SQLite reject the
        // ALTER and roll back the whole start-up transaction.
        Execute(connection, $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};", transaction);
    }

}
