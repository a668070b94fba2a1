// Stands in for the Drupal forms server's data and entity storage (a small working replacement, not the real server): site.json plus the nodes and files posted during one run.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DrupalStub;

/// <summary>A user of the site, as site.json lists it.</summary>
public sealed record DrupalUser(string Name, string Password, int Uid, string Uuid, string Mail,
    string ProjectLeader, IReadOnlyList<string> Roles, JsonObject ContentTypes);

/// <summary>A taxonomy term; Depth is worked out from the parent chain.</summary>
public sealed record DrupalTerm(int Tid, string Vocabulary, string Name, int Parent, int Depth,
    string? Description, string? Questions);

/// <summary>A bundle: its entity type (node or paragraph) and its field definitions, ordered by weight.</summary>
public sealed record DrupalBundle(string Name, string EntityType, JsonObject Fields);

/// <summary>A file posted to entity/file, with where it lies on disk.</summary>
public sealed record DrupalFile(int Fid, string Uuid, string Uri, string FileName, string Path, JsonObject Entity);

/// <summary>
/// The site: users, vocabularies, bundles and customer nodes read from site.json, plus the nodes
/// and files stored during this run (in memory and under <see cref="FilesFolder"/>; nothing is kept
/// between runs). Every reply is computed from a request and this data.
/// </summary>
public sealed class DrupalSite
{
    /// <summary>
    /// Load reads site.json once, and the constructor turns it into users, vocabularies and
    /// bundles. A user without roles gets "authenticated". A term's depth counts up its parents, at
    /// most 50 steps. Control rebuilds each field definition with the keys the app reads. The
    /// seeded nodes are kept, and the next node and file ids start past the largest ones in the
    /// data. The constructor throws InvalidDataException when a field or a user names a bundle or
    /// vocabulary the data lacks. Read calls return deep copies. CreateFile and CreateNode check a
    /// request, store it under the gate lock and log one line. They return an HTTP status with a
    /// JSON body, and a 422 body lists the validation errors.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    const string Validation = "Unprocessable Entity: validation failed.";
    static readonly string[] BaseKeys = { "type", "title", "field_questions_data", "_links" };

    readonly object gate = new();
    readonly Dictionary<int, JsonObject> nodes = new();
    readonly Dictionary<int, DrupalFile> files = new();
    readonly List<int> submitted = new();
    int nextNid, nextFid;

    public string DataFile { get; }
    public string FilesFolder { get; }
    public string SessionToken { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public IReadOnlyList<DrupalUser> Users { get; }
    public IReadOnlyDictionary<string, List<DrupalTerm>> Vocabularies { get; }
    public IReadOnlyDictionary<string, DrupalBundle> Bundles { get; }
    /// <summary>Prints one line per stored node or file; Console.Out unless a test sets it.</summary>
    public TextWriter Log { get; set; } = Console.Out;

    DrupalSite(string dataFile, string filesFolder, JsonObject root)
    {
        DataFile = dataFile;
        FilesFolder = filesFolder;
        var users = new List<DrupalUser>();
        foreach (var u in Arr(root["users"]).OfType<JsonObject>())
            users.Add(new DrupalUser(Str(u["name"])!, Str(u["password"])!, Int(u["uid"]) ?? 0, Str(u["uuid"]) ?? Guid.NewGuid().ToString(),
                Str(u["mail"]) ?? "", Str(u["project_leader"]) ?? "",
                Arr(u["roles"]).Select(r => Str(r)!).DefaultIfEmpty("authenticated").ToList(),
                (u["content_types"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject()));
        Users = users;

        var vocabularies = new Dictionary<string, List<DrupalTerm>>();
        foreach (var (vid, list) in root["vocabularies"] as JsonObject ?? new JsonObject())
        {
            var raw = Arr(list).OfType<JsonObject>().ToList();
            var parents = raw.ToDictionary(t => Int(t["tid"])!.Value, t => Int(t["parent"]) ?? 0);
            int Depth(int tid) { int d = 0; for (int p = parents[tid]; p != 0 && d < 50 && parents.ContainsKey(p); p = parents[p]) d++; return d; }
            vocabularies[vid] = raw.Select(t => new DrupalTerm(Int(t["tid"])!.Value, vid, Str(t["name"]) ?? "", Int(t["parent"]) ?? 0,
                Depth(Int(t["tid"])!.Value), Str(t["description"]), Str(t["questions"]))).ToList();
        }
        Vocabularies = vocabularies;

        var bundles = new Dictionary<string, DrupalBundle>();
        foreach (var (name, b) in root["bundles"] as JsonObject ?? new JsonObject())
        {
            string entityType = Str(b?["entity_type"]) ?? "node";
            var fields = new JsonObject();
            var defs = (b?["fields"] as JsonObject ?? new JsonObject()).OrderBy(f => Int(f.Value?["weight"]) ?? 0);
            foreach (var (key, def) in defs)
                fields[key] = Control(name, entityType, key, def!.AsObject());
            bundles[name] = new DrupalBundle(name, entityType, fields);
        }
        Bundles = bundles;

        foreach (var n in Arr(root["nodes"]).OfType<JsonObject>())
        {
            int nid = Int(First(n["nid"])?["value"]) ?? throw new InvalidDataException("site.json: a node has no nid");
            nodes[nid] = n.DeepClone().AsObject();
        }
        nextNid = nodes.Keys.DefaultIfEmpty(0).Max() + 1;
        nextFid = Arr(root["files"]).Select(f => Int(First(f?["fid"])?["value"]) ?? 0).DefaultIfEmpty(0).Max() + 1;
        CheckReferences();
    }

    /// <summary>Reads site.json; the files posted later go under filesFolder (created here).</summary>
    public static DrupalSite Load(string dataFile, string filesFolder)
    {
        var root = JsonNode.Parse(File.ReadAllText(dataFile), documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
            as JsonObject ?? throw new InvalidDataException($"{dataFile}: not a JSON object");
        Directory.CreateDirectory(filesFolder);
        return new DrupalSite(dataFile, filesFolder, root);
    }

    // A control definition as the app reads it (ControlNew): keys filled in from where it sits,
    // every list the app reads through SingleValueArrayConverter present (never null), and a
    // select's ConfigOptions built from its vocabulary.
    JsonObject Control(string bundle, string entityType, string key, JsonObject def)
    {
        var c = new JsonObject();
        foreach (var k in new[] { "type", "weight", "SectionDetails", "term_details" })
            if (def[k] is not null) c[k] = def[k]!.DeepClone();
        c["settings"] = def["settings"]?.DeepClone() ?? new JsonObject();
        c["third_party_settings"] = def["third_party_settings"]?.DeepClone() ?? new JsonArray();
        if (def["ConfigDetails"] is JsonObject cd0)
        {
            var cd = new JsonObject
            {
                ["id"] = $"{entityType}.{bundle}.{key}", ["field_name"] = key, ["entity_type"] = entityType, ["bundle"] = bundle,
                ["label"] = cd0["label"]?.DeepClone() ?? key, ["description"] = cd0["description"]?.DeepClone() ?? "",
                ["required"] = cd0["required"]?.DeepClone() ?? false, ["translatable"] = false,
            };
            foreach (var (k, v) in cd0) if (!cd.ContainsKey(k)) cd[k] = v?.DeepClone();
            cd["default_value"] ??= new JsonArray();
            cd["settings"] ??= new JsonObject();
            cd["field_type"] ??= "string";
            c["ConfigDetails"] = cd;
        }
        if (Str(def["options_vocabulary"]) is string vid)
        {
            if (!Vocabularies.TryGetValue(vid, out var terms)) throw new InvalidDataException($"site.json: {bundle}.{key} names unknown vocabulary {vid}");
            var options = new JsonArray();
            foreach (var t in terms)
            {
                var o = new JsonObject { ["tid"] = t.Tid.ToString(), ["name"] = t.Name, ["depth"] = t.Depth, ["parents"] = new JsonArray(t.Parent.ToString()) };
                if (t.Description is not null) o["description__value"] = t.Description;
                options.Add(o);
            }
            c["ConfigOptions"] = options;
            c["ConfigOptionsCardinality"] = 1;
        }
        foreach (var (k, v) in def)
            if (!c.ContainsKey(k) && k != "options_vocabulary") c[k] = v?.DeepClone();
        return c;
    }

    void CheckReferences()
    {
        foreach (var b in Bundles.Values)
            foreach (var (key, def) in b.Fields)
            {
                foreach (var target in TargetBundles(def!))
                    if (Str(def!["type"]) is "entity_reference_autocomplete" or "inline_entity_form_simple" or "entity_reference_paragraphs" && !Bundles.ContainsKey(target))
                        throw new InvalidDataException($"site.json: {b.Name}.{key} targets unknown bundle {target}");
                if (Str(def!["term_details"]) is string vid && !Vocabularies.ContainsKey(vid))
                    throw new InvalidDataException($"site.json: {b.Name}.{key} names unknown vocabulary {vid}");
            }
        foreach (var u in Users)
            foreach (var (_, group) in u.ContentTypes)
                foreach (var (form, _) in group as JsonObject ?? new JsonObject())
                    if (!Bundles.ContainsKey(form)) throw new InvalidDataException($"site.json: user {u.Name} may fill unknown bundle {form}");
    }

    // ---- reading -----------------------------------------------------------------------------

    /// <summary>Checks an Authorization header (Basic); null and a message when it does not match a user.</summary>
    public DrupalUser? Authenticate(string? authorization, out string message)
    {
        message = "";
        if (string.IsNullOrEmpty(authorization) || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            message = "Access denied: this call needs Basic authentication (name and password).";
            return null;
        }
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
        catch (FormatException) { message = "Access denied: the Basic credentials are not valid base64."; return null; }
        int colon = pair.IndexOf(':');
        string name = colon < 0 ? pair : pair[..colon], password = colon < 0 ? "" : pair[(colon + 1)..];
        var user = Users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) && u.Password == password);
        if (user is null) message = "Access denied: unrecognized username or password.";
        return user;
    }

    public JsonObject Connect(DrupalUser u) => new()
    {
        ["uid"] = u.Uid.ToString(), ["name"] = u.Name, ["roles"] = new JsonArray(u.Roles.Select(r => (JsonNode?)r).ToArray()),
    };

    public JsonObject UserEntity(DrupalUser u) => new()
    {
        ["uid"] = Values(u.Uid.ToString()), ["uuid"] = Values(u.Uuid), ["name"] = Values(u.Name), ["mail"] = Values(u.Mail),
        ["field_project_leader_s_name"] = Values(u.ProjectLeader),
    };

    public JsonObject ContentTypes(DrupalUser u) => u.ContentTypes.DeepClone().AsObject();

    /// <summary>The api/fields answer of a bundle, or null for an unknown one.</summary>
    public JsonObject? Fields(string bundle) =>
        Bundles.TryGetValue(bundle, out var b) ? new JsonObject { ["content"] = b.Fields.DeepClone() } : null;

    /// <summary>The get-terms answer of a vocabulary, or null for an unknown one.</summary>
    public JsonArray? Terms(string vocabulary)
    {
        if (!Vocabularies.TryGetValue(vocabulary, out var terms)) return null;
        var list = new JsonArray();
        foreach (var t in terms)
        {
            var o = new JsonObject { ["tid"] = t.Tid.ToString(), ["vid"] = t.Vocabulary, ["name"] = t.Name };
            if (t.Description is not null) o["description__value"] = t.Description;
            o["parent"] = t.Parent.ToString();
            o["depth"] = t.Depth;
            o["field_questions_mapping"] = t.Questions is null ? new JsonArray() : Values(t.Questions);
            list.Add(o);
        }
        return list;
    }

    /// <summary>A node (customer from site.json or one posted in this run), or null.</summary>
    public JsonObject? Node(int nid) { lock (gate) return nodes.TryGetValue(nid, out var n) ? n.DeepClone().AsObject() : null; }

    /// <summary>The nodes posted in this run, oldest first.</summary>
    public IReadOnlyList<JsonObject> SubmittedNodes() { lock (gate) return submitted.Select(id => nodes[id].DeepClone().AsObject()).ToList(); }

    /// <summary>The files posted in this run, oldest first.</summary>
    public IReadOnlyList<DrupalFile> StoredFiles() { lock (gate) return files.Values.OrderBy(f => f.Fid).ToList(); }

    // ---- writing -----------------------------------------------------------------------------

    /// <summary>POST entity/file: decodes and stores an image; (status, answer).</summary>
    public (int Status, JsonObject Body) CreateFile(DrupalUser user, JsonObject body)
    {
        string? data = Str(First(body["data"])?["value"]);
        if (string.IsNullOrEmpty(data)) return Error(422, $"{Validation}\ndata: the file content is missing.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { return Error(422, $"{Validation}\ndata: the file content is not valid base64."); }
        string? mime = bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? "image/jpeg"
            : bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "image/png" : null;
        if (mime is null) return Error(422, $"{Validation}\ndata: the file is not a JPEG or PNG image.");

        string? uri = Str(First(body["uri"])?["value"]);
        string? filename = Str(First(body["filename"])?["value"]);
        if (uri is not null && !uri.StartsWith("public://", StringComparison.Ordinal))
            return Error(422, $"{Validation}\nuri: only public:// is served here, not {uri}.");
        var segments = (uri?["public://".Length..] ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (segments.Count == 0) segments.Add(filename ?? "image");
        if (segments.Any(s => s is "." or ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return Error(422, $"{Validation}\nuri: {uri} is not a valid file path.");

        lock (gate)
        {
            string dir = Path.Combine(new[] { FilesFolder }.Concat(segments.SkipLast(1)).ToArray());
            Directory.CreateDirectory(dir);
            string last = segments[^1], stem = Path.GetFileNameWithoutExtension(last), ext = Path.GetExtension(last);
            for (int i = 0; File.Exists(Path.Combine(dir, last)); i++) last = $"{stem}_{i}{ext}";   // as Drupal renames
            segments[^1] = last;
            string path = Path.Combine(dir, last);
            File.WriteAllBytes(path, bytes);

            int fid = nextFid++;
            string uuid = Guid.NewGuid().ToString(), finalUri = "public://" + string.Join('/', segments);
            var entity = new JsonObject
            {
                ["fid"] = Values(fid.ToString()), ["uuid"] = Values(uuid), ["langcode"] = Values("en"),
                ["uid"] = new JsonArray(new JsonObject { ["target_id"] = user.Uid.ToString() }),
                ["filename"] = Values(filename ?? last),
                ["uri"] = new JsonArray(new JsonObject { ["value"] = finalUri, ["url"] = "/sites/default/files/" + string.Join('/', segments) }),
                ["filemime"] = Values(mime), ["filesize"] = Values(bytes.Length.ToString()), ["status"] = Values("1"),
            };
            files[fid] = new DrupalFile(fid, uuid, finalUri, filename ?? last, path, entity);
            Print($"stored file {fid} {last} {entity.ToJsonString(JsonOut)}");
            return (201, entity.DeepClone().AsObject());
        }
    }

    /// <summary>POST entity/node: checks the bundle, the keys and the references, stores the node; (status, answer).</summary>
    public (int Status, JsonObject Body) CreateNode(DrupalUser user, JsonObject body)
    {
        string? bundleName = Str(First(body["type"])?["target_id"]);
        if (string.IsNullOrEmpty(bundleName)) return Error(422, "Could not determine entity type bundle: \"type\" field is missing.");
        if (!Bundles.TryGetValue(bundleName, out var bundle) || bundle.EntityType != "node")
            return Error(422, $"{Validation}\ntype.0.target_id: The referenced entity (node_type: {bundleName}) does not exist.");
        if (!CreatableBundles(user).Contains(bundleName))
            return Error(403, $"Access denied: {user.Name} may not create {bundleName} content.");

        var errors = new List<string>();
        string? title = Str(First(body["title"])?["value"]);
        if (string.IsNullOrWhiteSpace(title)) errors.Add("title: This value should not be null.");
        var stored = new List<(string Key, JsonArray Items)>();
        lock (gate)
        {
            foreach (var (key, value) in body)
            {
                if (key is "type" or "title" or "_links") continue;
                if (!bundle.Fields.ContainsKey(key) && !BaseKeys.Contains(key))
                {
                    errors.Add($"{key}: the field does not exist on {bundleName}.");
                    continue;
                }
                var items = Items(value, key, errors);
                if (key == "field_questions_data") CheckAnswers(bundle, items, errors);
                else CheckItems(key, bundle.Fields[key]!.AsObject(), items, errors);
                stored.Add((key, new JsonArray(items.Select(i => (JsonNode?)i.DeepClone()).ToArray())));
            }
            if (errors.Count > 0) return Error(422, Validation + "\n" + string.Join("\n", errors));

            int nid = nextNid++;
            string uuid = Guid.NewGuid().ToString();
            var node = new JsonObject
            {
                ["nid"] = new JsonArray(new JsonObject { ["value"] = nid }), ["uuid"] = Values(uuid),
                ["type"] = new JsonArray(new JsonObject { ["target_id"] = bundleName, ["target_type"] = "node_type" }),
                ["title"] = Values(title!), ["uid"] = new JsonArray(new JsonObject { ["target_id"] = user.Uid.ToString() }),
                ["created"] = Values(DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")),
            };
            foreach (var (key, items) in stored) node[key] = items;
            nodes[nid] = node;
            submitted.Add(nid);
            Print($"stored node {nid} {bundleName} {node.ToJsonString(JsonOut)}");
            return (201, new JsonObject
            {
                ["nid"] = Values(nid.ToString()), ["uuid"] = Values(uuid),
                ["type"] = new JsonArray(new JsonObject { ["target_id"] = bundleName }), ["title"] = Values(title!),
            });
        }
    }

    // The forms of the user, and the item bundles their repeated contents create.
    HashSet<string> CreatableBundles(DrupalUser user)
    {
        var result = new HashSet<string>();
        var queue = new Queue<string>(user.ContentTypes.SelectMany(g => (g.Value as JsonObject ?? new JsonObject()).Select(f => f.Key)));
        while (queue.TryDequeue(out var name))
            if (result.Add(name) && Bundles.TryGetValue(name, out var b))
                foreach (var (_, def) in b.Fields)
                    if (Str(def!["type"]) == "inline_entity_form_simple")
                        foreach (var t in TargetBundles(def)) queue.Enqueue(t);
        return result;
    }

    void CheckItems(string key, JsonObject def, List<JsonObject> items, List<string> errors)
    {
        string widget = Str(def["type"]) ?? "";
        for (int i = 0; i < items.Count; i++)
        {
            string where = $"{key}.{i}.target_id";
            string? target = Str(items[i]["target_id"]);
            switch (widget)
            {
                case "image_image":
                    if (Int(items[i]["target_id"]) is not int fid) errors.Add($"{where}: the image item names no file (target_id).");
                    else if (!files.ContainsKey(fid)) errors.Add($"{where}: The referenced entity (file: {fid}) does not exist.");
                    break;
                case "entity_reference_autocomplete":
                case "inline_entity_form_simple":
                    var allowed = TargetBundles(def).ToList();
                    if (Int(items[i]["target_id"]) is not int nid) errors.Add($"{where}: the reference names no node (target_id).");
                    else if (!nodes.TryGetValue(nid, out var n)) errors.Add($"{where}: The referenced entity (node: {nid}) does not exist.");
                    else if (!allowed.Contains(Str(First(n["type"])?["target_id"]) ?? ""))
                        errors.Add($"{where}: This entity (node: {nid}) cannot be referenced: it is not a {string.Join(" or ", allowed)}.");
                    break;
                case "options_select":
                    var tids = Arr(def["ConfigOptions"]).Select(o => Str(o?["tid"])).ToHashSet();
                    if (target is null || !tids.Contains(target)) errors.Add($"{where}: The value you selected ({target ?? "none"}) is not a valid choice.");
                    break;
            }
        }
    }

    // field_questions_data: [{"value": "\"{tid: {field: {und: [{value}]}}}\""}] as the app sends
    // the paragraph answers. When the value reads as that JSON, each tid must be a term of the
    // form's paragraph vocabulary and each answer a field of the paragraph bundle.
    void CheckAnswers(DrupalBundle bundle, List<JsonObject> items, List<string> errors)
    {
        var paragraphFields = bundle.Fields.Where(f => Str(f.Value?["type"]) == "entity_reference_paragraphs").Select(f => f.Value!).ToList();
        if (paragraphFields.Count == 0) return;
        var tids = paragraphFields.Select(f => Str(f["term_details"])).Where(v => v is not null && Vocabularies.ContainsKey(v))
            .SelectMany(v => Vocabularies[v!]).Select(t => t.Tid.ToString()).ToHashSet();
        var questionFields = paragraphFields.SelectMany(TargetBundles).Where(Bundles.ContainsKey).SelectMany(b => Bundles[b].Fields.Select(f => f.Key)).ToHashSet();
        foreach (var item in items)
        {
            string raw = (Str(item["value"]) ?? "").Trim();
            // The app wraps the JSON in literal quotes without escaping it; a JSON string literal also reads.
            var answers = ParseObject(raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"' ? raw[1..^1] : raw)
                ?? (ParseNode(raw) is JsonValue v && v.TryGetValue<string>(out var inner) ? ParseObject(inner) : null);
            if (answers is null) continue;
            foreach (var (tid, fields) in answers)
            {
                if (!tids.Contains(tid)) errors.Add($"field_questions_data: {tid} is not a term of the checklist vocabulary.");
                foreach (var (field, _) in fields as JsonObject ?? new JsonObject())
                    if (!questionFields.Contains(field)) errors.Add($"field_questions_data: {field} (term {tid}) is not a question field.");
            }
        }
    }

    // ---- helpers -----------------------------------------------------------------------------

    static List<JsonObject> Items(JsonNode? value, string key, List<string> errors)
    {
        switch (value)
        {
            case null: return new();
            case JsonObject o: return new() { o };
            case JsonArray a:
                var list = new List<JsonObject>();
                foreach (var x in a)
                    if (x is JsonObject xo) list.Add(xo);
                    else if (x is JsonValue xv) list.Add(new JsonObject { ["value"] = xv.DeepClone() });
                    else errors.Add($"{key}: an item is not an object.");
                return list;
            default: return new() { new JsonObject { ["value"] = value.DeepClone() } };
        }
    }

    public static IEnumerable<string> TargetBundles(JsonNode def)
    {
        var targets = First(First(def["ConfigDetails"]?["settings"])?["handler_settings"])?["target_bundles"];
        return targets switch
        {
            JsonObject o => o.Select(p => Str(p.Value) ?? p.Key),
            JsonArray a => a.OfType<JsonObject>().SelectMany(o => o.Select(p => Str(p.Value) ?? p.Key)),
            _ => Enumerable.Empty<string>(),
        };
    }

    static JsonNode? ParseNode(string s) { try { return JsonNode.Parse(s); } catch (JsonException) { return null; } }
    static JsonObject? ParseObject(string s) => ParseNode(s) as JsonObject;

    void Print(string line) { lock (Log) { Log.WriteLine(line); Log.Flush(); } }

    static (int, JsonObject) Error(int status, string message) => (status, new JsonObject { ["message"] = message });
    static JsonArray Values(string v) => new(new JsonObject { ["value"] = v });
    static JsonArray Arr(JsonNode? n) => n as JsonArray ?? new JsonArray();
    public static JsonNode? First(JsonNode? n) => n is JsonArray a ? (a.Count > 0 ? a[0] : null) : n;
    public static string? Str(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
    static int? Int(JsonNode? n) => int.TryParse(Str(n), out var i) ? i : null;
}
