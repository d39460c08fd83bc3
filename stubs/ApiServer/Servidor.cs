// Stand-in for the EBD Ixvito REST server, which can't be had: a small in-memory ASP.NET Core
// program that answers the routes of src/Services/ApiService.cs (`?request=<route>&...`,
// PUT/PATCH/DELETE as POST with X-HTTP-Method-Override, JSON with the client's field names,
// errors as non-2xx with `erro`, 401 without a valid Bearer token on non-public routes), and the
// update feed (XML) at `?request=update`.
// The routes live in the Rotas*.cs files, one [Rota] method each.
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ApiServer;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class RotaAttribute(string metodo, string modelo) : Attribute
{
    public string Metodo { get; } = metodo;
    public string Modelo { get; } = modelo;
    public bool Publica { get; init; }
}

public sealed record Arquivo(string Campo, string Nome, string Tipo, byte[] Bytes);

public sealed record Resposta(int Status, object? Corpo);

/// <summary>One request as the route methods see it: the real verb, the route's {params},
/// the query, the JSON body (or the uploaded file) and the caller.</summary>
public sealed class Pedido
{
    public string Metodo { get; init; } = "GET";
    public Dictionary<string, string> Parametros { get; } = new(StringComparer.OrdinalIgnoreCase);
    public IQueryCollection Query { get; init; } = QueryCollection.Empty;
    public JsonObject Corpo { get; init; } = new();
    public Arquivo? Arquivo { get; init; }
    public JsonObject? Usuario { get; set; }
    public string BaseUrl { get; init; } = "";
    public string? Ip { get; init; }
    public string? Dispositivo { get; init; }

    public string this[string parametro] => Parametros[parametro];
    public string UsuarioId => (string)Usuario!["id"]!;
    public string IgrejaId => (string)Usuario!["igreja_id"]!;

    /// <summary>A query value, null when absent or blank.</summary>
    public string? Q(string chave) => Query[chave].FirstOrDefault() is { Length: > 0 } v && !string.IsNullOrWhiteSpace(v) ? v : null;
    public int? QInt(string chave) => int.TryParse(Q(chave), out var n) ? n : null;

    /// <summary>A body field as text, null when absent.</summary>
    public string? Texto(string campo) => Campos.Txt(Corpo[campo]);

    /// <summary>Absolute address of a stored file, on the address the client used.</summary>
    public string? Url(string? caminho) => string.IsNullOrEmpty(caminho) ? null : BaseUrl + caminho;
}

public static class Servidor
{
    private sealed record Entrada(RotaAttribute Rota, string[] Partes, Func<Pedido, Resposta> Metodo)
    {
        public int Literais => Partes.Count(p => !p.StartsWith('{'));
    }

    private static readonly List<Entrada> Rotas = typeof(Servidor).Assembly.GetTypes()
        .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        .SelectMany(m => m.GetCustomAttributes<RotaAttribute>().Select(r => new Entrada(r, r.Modelo.Split('/'),
            m.CreateDelegate<Func<Pedido, Resposta>>())))
        .OrderByDescending(e => e.Literais)
        .ToList();

    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static Resposta Ok(object corpo) => new(200, corpo);
    public static Resposta Erro(int status, string mensagem) => new(status, new { erro = mensagem });

    public static WebApplication Criar(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapMethods("/", ["GET", "POST"], Atender);
        app.MapGet("/uploads/{nome}", (string nome) =>
            Loja.Arquivos.TryGetValue(nome, out var a) ? Results.Bytes(a.Bytes, a.Tipo) : Results.NotFound());
        return app;
    }

    private static async Task Atender(HttpContext ctx)
    {
        var req = ctx.Request;
        var rota = (req.Query["request"].FirstOrDefault() ?? "").Trim('/');
        var metodo = req.Method == "POST" && req.Headers["X-HTTP-Method-Override"].FirstOrDefault() is { Length: > 0 } o
            ? o.ToUpperInvariant() : req.Method;

        JsonObject corpo = new();
        Arquivo? arquivo = null;
        if (req.HasFormContentType)
        {
            var form = await req.ReadFormAsync();
            if (form.Files.FirstOrDefault() is { } f)
            {
                using var ms = new MemoryStream();
                await f.CopyToAsync(ms);
                arquivo = new Arquivo(f.Name, f.FileName, f.ContentType ?? "application/octet-stream", ms.ToArray());
            }
        }
        else
        {
            var texto = await new StreamReader(req.Body).ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(texto))
            {
                try { corpo = JsonNode.Parse(texto) as JsonObject ?? new JsonObject(); }
                catch (JsonException) { await Escrever(ctx, Erro(400, "JSON inválido.")); return; }
            }
        }

        var pedido = new Pedido
        {
            Metodo = metodo,
            Query = req.Query,
            Corpo = corpo,
            Arquivo = arquivo,
            BaseUrl = $"{req.Scheme}://{req.Host}",
            Ip = ctx.Connection.RemoteIpAddress?.ToString(),
            Dispositivo = req.Headers["X-EBD-Device"].FirstOrDefault()
        };
        await Escrever(ctx, Despachar(pedido, rota, req.Headers.Authorization.FirstOrDefault()));
    }

    private static Resposta Despachar(Pedido pedido, string rota, string? autorizacao)
    {
        var partes = rota.Split('/');
        var candidatas = Rotas.Where(e => Casa(e.Partes, partes, null)).ToList();
        if (candidatas.Count == 0) return Erro(404, "Rota não encontrada.");
        var entrada = candidatas.FirstOrDefault(e => e.Rota.Metodo == pedido.Metodo);
        if (entrada == null) return Erro(405, "Método não permitido.");
        Casa(entrada.Partes, partes, pedido.Parametros);

        lock (Loja.Trava)
        {
            if (!entrada.Rota.Publica)
            {
                var token = autorizacao is { } a && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a[7..].Trim() : null;
                var usuario = token != null && Loja.Tokens.TryGetValue(token, out var id) ? Loja.Achar("usuarios", id) : null;
                if (usuario == null || usuario["deletado_em"] != null)
                    return Erro(401, "Sessão expirada. Entre novamente.");
                pedido.Usuario = usuario;
            }
            return entrada.Metodo(pedido);
        }
    }

    private static bool Casa(string[] modelo, string[] partes, Dictionary<string, string>? parametros)
    {
        if (modelo.Length != partes.Length) return false;
        for (var i = 0; i < modelo.Length; i++)
        {
            if (modelo[i].StartsWith('{'))
            {
                if (partes[i].Length == 0) return false;
                if (parametros != null) parametros[modelo[i].Trim('{', '}')] = Uri.UnescapeDataString(partes[i]);
            }
            else if (!string.Equals(modelo[i], partes[i], StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    private static async Task Escrever(HttpContext ctx, Resposta resposta)
    {
        ctx.Response.StatusCode = resposta.Status;
        // An XML body (the update feed) goes out as it is; everything else as JSON.
        if (resposta.Corpo is XElement xml)
        {
            ctx.Response.ContentType = "application/xml; charset=utf-8";
            await ctx.Response.WriteAsync(xml.ToString());
            return;
        }
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(resposta.Corpo, Json));
    }
}
