/*
 * Gathers the string error codes as const fields of one static class. Each value is its field name
 * in lower case, and the fields run in ordinal order of value. Const strings are copied into every
 * assembly compiled against them, so a changed value reaches those dependents only after they are
 * rebuilt.
 */
namespace Protocol1401.Domain;

/// <summary>Advertised stable error identifiers.</summary>
public static class ErrorCodes {
    public const string ACCOUNT = "account";
    public const string ACTION = "action";
    public const string ADVANCE = "advance";
    public const string ARGUMENTS = "arguments";
    public const string ARMOR = "armor";
    public const string ASSEMBLED = "assembled";
    public const string ASSET = "asset";
    public const string ATTACHMENT = "attachment";
    public const string ATTACK = "attack";
    public const string BANNED = "banned";
    public const string BEHAVIOR_SLOT = "behavior_slot";
    public const string BILLING_UNAVAILABLE = "billing_unavailable";
    public const string BOOST = "boost";
    public const string BOSS_LOCKED = "boss_locked";
    public const string BUILD = "build";
    public const string BUSY = "busy";
    public const string CANCELLED = "cancelled";
    public const string CAPABILITY = "capability";
    public const string CATALOG = "catalog";
    public const string CATALOG_VALIDATION = "catalog_validation";
    /// <summary>
    /// Several values are prefixes of others (code, mail, module, reward, run, signature), so
    /// compare whole strings: a StartsWith test on code also matches code_ambiguous.
    /// </summary>
    public const string CODE = "code";
    public const string CODE_AMBIGUOUS = "code_ambiguous";
    public const string COMMAND = "command";
    public const string COMPILED_FIELD = "compiled_field";
    /// <summary>
    /// Ordinal order puts confirm_replace before confirmation and file_url before files, because
    /// the underscore, 0x5F, sorts below every lower-case letter. Insert new codes by the same
    /// rule.
    /// </summary>
    public const string CONFIRM_REPLACE = "confirm_replace";
    public const string CONFIRMATION = "confirmation";
    public const string CONNECTION_FAILED = "connection_failed";
    public const string CONTENT_INVALID = "content_invalid";
    public const string CRAFTING_MODE = "crafting_mode";
    public const string DAILY_LIMIT = "daily_limit";
    /// <summary>
    /// DEBUG_ONLY and DEVELOPER_ONLY are distinct values that share only the _only suffix, so each
    /// needs its own match.
    /// </summary>
    public const string DEBUG_ONLY = "debug_only";
    public const string DEPTH = "depth";
    public const string DEVELOPER_ONLY = "developer_only";
    /// <summary>
    /// DOMAIN_ERROR and SERVER_ERROR are separate codes, and neither is a catch-all for the other.
    /// </summary>
    public const string DOMAIN_ERROR = "domain_error";
    public const string DRAFT = "draft";
    public const string DROP_POOL = "drop_pool";
    public const string DURABILITY = "durability";
    public const string EQUIPMENT = "equipment";
    /// <summary>
    /// EQUIPPED and NOT_EQUIPPED are two codes rather than one code with a negation.
    /// </summary>
    public const string EQUIPPED = "equipped";
    public const string EXPIRY = "expiry";
    public const string EXTERIOR = "exterior";
    public const string FILE_ENTRY = "file_entry";
    public const string FILE_URL = "file_url";
    public const string FILES = "files";
    public const string FINISHED = "finished";
    public const string FLIGHT = "flight";
    /// <summary>
    /// The five GOOGLE_ codes share the google_ prefix, so a handler for the whole family can test
    /// that prefix instead of listing each code.
    /// </summary>
    public const string GOOGLE_ALREADY_LINKED = "google_already_linked";
    public const string GOOGLE_DISABLED = "google_disabled";
    public const string GOOGLE_IN_USE = "google_in_use";
    public const string GOOGLE_NOT_LINKED = "google_not_linked";
    public const string GOOGLE_UNAVAILABLE = "google_unavailable";
    public const string GRAPH = "graph";
    /// <summary>
    /// The guest_identity_ prefix covers five codes. GUEST_ORIGIN_MISMATCH shares only guest_, so a
    /// guest_identity_ prefix test misses it.
    /// </summary>
    public const string GUEST_IDENTITY_CONFLICT = "guest_identity_conflict";
    public const string GUEST_IDENTITY_CORRUPT = "guest_identity_corrupt";
    public const string GUEST_IDENTITY_MISSING = "guest_identity_missing";
    public const string GUEST_IDENTITY_UNAVAILABLE = "guest_identity_unavailable";
    public const string GUEST_IDENTITY_WRITE_FAILED = "guest_identity_write_failed";
    public const string GUEST_ORIGIN_MISMATCH = "guest_origin_mismatch";
    public const string HIT_WEIGHTS = "hit_weights";
    public const string IDENTIFIER = "identifier";
    public const string IDENTITY = "identity";
    public const string INCOMPLETE = "incomplete";
    public const string INSUFFICIENT = "insufficient";
    public const string INTEGER = "integer";
    /// <summary>
    /// INVALID_REQUEST and INVALID_RESPONSE differ only after invalid_, so compare the full value.
    /// </summary>
    public const string INVALID_REQUEST = "invalid_request";
    public const string INVALID_RESPONSE = "invalid_response";
    public const string INVENTORY = "inventory";
    public const string ITEM_ID = "item_id";
    public const string ITEM_TYPE = "item_type";
    public const string LAST_IDENTITY = "last_identity";
    /// <summary>
    /// LOCKED stands alone beside BOSS_LOCKED, REGION_LOCKED and START_LOCKED, and an exact match
    /// on locked does not catch the prefixed ones.
    /// </summary>
    public const string LOCKED = "locked";
    /// <summary>
    /// LOGIN_LIMITED and RATE_LIMITED end in _limited, while DAILY_LIMIT and MODULE_LIMIT end in
    /// _limit, so no single suffix test matches all four.
    /// </summary>
    public const string LOGIN_LIMITED = "login_limited";
    public const string MAIL = "mail";
    public const string MAIL_STEP = "mail_step";
    public const string MAINTENANCE = "maintenance";
    /// <summary>
    /// MANIFEST_SIZE, SIGNATURE_SIZE and TOTAL_SIZE form a family of three codes sharing the _size
    /// suffix.
    /// </summary>
    public const string MANIFEST_SIZE = "manifest_size";
    public const string MAXIMUM = "maximum";
    public const string MODIFIER = "modifier";
    public const string MODULE = "module";
    public const string MODULE_LIMIT = "module_limit";
    public const string MODULE_SPACE = "module_space";
    public const string NAME = "name";
    public const string NOT_EQUIPPED = "not_equipped";
    public const string NOT_FOUND = "not_found";
    public const string NUMBER = "number";
    public const string OBJECTIVE = "objective";
    public const string OPERATION = "operation";
    public const string OVERFLOW = "overflow";
    public const string OWNED = "owned";
    public const string PACKAGE = "package";
    public const string PARAMETER = "parameter";
    public const string PASSWORD = "password";
    public const string PERIOD = "period";
    public const string POWER = "power";
    public const string PREPARATION_FAILED = "preparation_failed";
    public const string PROFILE = "profile";
    public const string PROOF_INCOMPLETE = "proof_incomplete";
    public const string QUANTITY = "quantity";
    public const string QUERY = "query";
    public const string RATE_LIMITED = "rate_limited";
    public const string REGION_LOCKED = "region_locked";
    public const string REQUEST_FAILED = "request_failed";
    public const string REQUEST_ID = "request_id";
    public const string REQUIRED = "required";
    public const string RESERVED = "reserved";
    public const string RETIRED = "retired";
    public const string REWARD = "reward";
    public const string REWARD_TABLE = "reward_table";
    public const string ROSTER = "roster";
    public const string RUN = "run";
    public const string RUN_ACTIVE = "run_active";
    public const string RUN_POLICY = "run_policy";
    public const string SCRAP = "scrap";
    public const string SELECTION = "selection";
    public const string SERVER_ERROR = "server_error";
    public const string SIGNATURE = "signature";
    public const string SIGNATURE_SIZE = "signature_size";
    public const string SKILL = "skill";
    public const string SQUAD = "squad";
    public const string START_LOCKED = "start_locked";
    public const string TARGET = "target";
    /// <summary>
    /// At 28 characters this is the longest value, so any fixed-width field holding these codes
    /// needs at least that length.
    /// </summary>
    public const string TEST_SORTIE_NETWORK_DISABLED = "test_sortie_network_disabled";
    public const string TOTAL_SIZE = "total_size";
    public const string TRANSFER_INVALID = "transfer_invalid";
    public const string UNAUTHORIZED = "unauthorized";
    public const string UNKNOWN_CHALLENGE = "unknown_challenge";
    /// <summary>
    /// UNSUPPORTED_COMMAND and UNSUPPORTED_QUERY are separate from COMMAND and QUERY, which carry
    /// the bare words.
    /// </summary>
    public const string UNSUPPORTED_COMMAND = "unsupported_command";
    public const string UNSUPPORTED_QUERY = "unsupported_query";
    public const string UPDATE_REQUIRED = "update_required";
    public const string UPGRADE = "upgrade";
    public const string VERSION = "version";
    public const string WEIGHT = "weight";
    public const string ZONE = "zone";
}
