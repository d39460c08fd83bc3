/*
 * Wraps the HTTP API in one lazily created client that turns each typed method call into a request
 * and a deserialized response. Public methods only build a route string, sometimes with a query
 * from Query, and pass it to GetAsync, PostAsync, PutAsync, PatchAsync, DeleteAsync, SendAsync or
 * UploadFileAsync. Those helpers first call SetAuth, which rewrites the shared default headers:
 * the device header is always set, and the session's bearer token is added except on public
 * routes. BuildRequestUri then moves the route into a request query parameter. Failures surface as
 * ApiException with a readable message and the HTTP status, or 0 for timeouts and network errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using EBD_Ixvito.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// Process-wide API client reached through Instance; its one HttpClient and its default headers
    /// are shared by every call, so SetAuth must run right before each send for the right headers
    /// to go out.
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Filled on the first read of Instance and reused afterwards.
        /// </summary>
        private static ApiService? _instance;
        /// <summary>
        /// Used only when the EBD_API_URL environment variable is unset or empty.
        /// </summary>
        private const string BaseUrl = "https://api.escola-dominical.example/";

        /// <summary>
        /// The constructor runs on the first access, so an EBD_API_URL value that is not a valid
        /// absolute URI surfaces here as a UriFormatException from new Uri.
        /// </summary>
        public static ApiService Instance => _instance ??= new ApiService();
        /// <summary>
        /// Raised by SendAsync after a 401 on a non-public route, once the session has already been
        /// cleared, so handlers see a logged-out state.
        /// </summary>
        public event Action? Unauthorized;
        /// <summary>The address in use: EBD_API_URL, else the constant. Image URLs share its host.</summary>
        public Uri BaseAddress => _http.BaseAddress!;

        /// <summary>
        /// Holds the base address, the 30 second timeout and the default headers; SetAuth mutates
        /// the headers before every request.
        /// </summary>
        private readonly HttpClient _http;

        private ApiService()
        {
            // Every request URI from BuildRequestUri is relative, so it resolves against this base
            // address.
            _http = new HttpClient
            {
                BaseAddress = new Uri(Environment.GetEnvironmentVariable("EBD_API_URL") is { Length: > 0 } url ? url : BaseUrl),
                Timeout = TimeSpan.FromSeconds(30)
            };

            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // AppVersion yields three components, giving a value such as EBD-Ixvito-WPF/1.4.2 for
            // assembly version 1.4.2.0.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd($"EBD-Ixvito-WPF/{AppVersion()}");
        }

        /// <summary>
        /// Resets the per-request headers on the shared client: the Authorization header is removed
        /// first, so a public route never carries a token left over from an earlier call.
        /// </summary>
        private void SetAuth(string endpoint)
        {
            var isPublicRoute = IsPublicRoute(endpoint);

            _http.DefaultRequestHeaders.Authorization = null;
            // Removing before adding keeps exactly one device header value; calling Add alone on
            // every request would stack duplicates.
            _http.DefaultRequestHeaders.Remove("X-EBD-Device");
            _http.DefaultRequestHeaders.Add("X-EBD-Device", DeviceHeader());
            
            // Public routes return here with the device header but no Authorization.
            if (isPublicRoute)
            {
                return;
            }

            // A blank or missing session token leaves Authorization unset, so the server answers
            // as for an anonymous caller.
            var token = SessionService.Instance.Token;
            if (!string.IsNullOrWhiteSpace(token))
            {
                _http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
            }
        }

        /// <summary>
        /// Matches the route part only, case-insensitively: "/Login?x=1" becomes "Login" and counts
        /// as public.
        /// </summary>
        private static bool IsPublicRoute(string endpoint)
        {
            // Split with a limit of 2 keeps everything after the first '?' together, and Trim('/')
            // drops leading and trailing slashes before lookup.
            var normalized = endpoint.Split('?', 2)[0].Trim('/');
            return PublicRoutes.Contains(normalized);
        }

        /// <summary>
        /// Routes sent without a bearer token, where a 401 in SendAsync does not clear the session;
        /// entries are compared after IsPublicRoute's normalization.
        /// </summary>
        private static readonly HashSet<string> PublicRoutes = new(StringComparer.OrdinalIgnoreCase)
        {
            "status",
            "login",
            "configuracoes/versao_minima_android",
            "recuperacao/solicitar",
            "recuperacao/redefinir",
            "igrejas/solicitar",
            "igrejas/confirmar"
        };

        /// <summary>
        /// Reads the executing assembly's version and keeps major.minor.build; with no version it
        /// falls back to 1.0.0.
        /// </summary>
        private static string AppVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version?.ToString(3) ?? "1.0.0";
        }

        /// <summary>
        /// Builds the X-EBD-Device value as "OS description - machine name", or the OS description
        /// alone when the machine name is blank.
        /// </summary>
        private static string DeviceHeader()
        {
            // Line breaks are replaced because a header value cannot contain CR or LF characters.
            var osName = RuntimeInformation.OSDescription
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
            // Keeps the header non-empty if the runtime reports no description.
            if (string.IsNullOrWhiteSpace(osName)) osName = "Windows";

            var hostName = Environment.MachineName;
            return string.IsNullOrWhiteSpace(hostName) ? osName : $"{osName} - {hostName}";
        }

        /// <summary>
        /// Shared deserialization settings for both SendAsync and UploadFileAsync responses.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            Error = delegate (object? _, Newtonsoft.Json.Serialization.ErrorEventArgs args)
            {
                // Marking each error handled makes Newtonsoft skip a value that fails to convert
                // instead of throwing, so a response with one mistyped field still deserializes
                // the rest.
                args.ErrorContext.Handled = true;
            },
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// Turns a route into a query-only relative URI that keeps the base path. Example:
        /// "alunos/5?status=ativo" becomes "?request=alunos/5&amp;status=ativo", and "/status"
        /// becomes "?request=status".
        /// </summary>
        private static string BuildRequestUri(string endpoint)
        {
            var parts = endpoint.Split('?', 2);
            var request = parts[0].Trim('/');
            // The route is inserted as given, with no escaping, so ids placed in routes go out
            // verbatim.
            var uri = $"?request={request}";

            // An endpoint ending in '?' (an empty query from Query) adds nothing, so no dangling
            // '&' is produced.
            if (parts.Length > 1 && parts[1].Length > 0)
            {
                uri += $"&{parts[1]}";
            }

            return uri;
        }

        /// <summary>
        /// Central JSON round trip for every non-upload call: sets headers, sends, maps failures to
        /// ApiException and deserializes the body into T.
        /// </summary>
        private async Task<T?> SendAsync<T>(HttpMethod method, string endpoint, object? body = null) where T : class
        {
            // Must come before the send because it changes the shared client's default headers.
            SetAuth(endpoint);

            var sendMethod = method;
            // PUT, PATCH and DELETE travel as POST, and the intended verb goes in
            // X-HTTP-Method-Override; GET and POST are sent as they are.
            var isCompatibilityOverride = method == HttpMethod.Put || method == HttpMethod.Patch || method == HttpMethod.Delete;
            if (isCompatibilityOverride) sendMethod = HttpMethod.Post;

            using var request = new HttpRequestMessage(sendMethod, BuildRequestUri(endpoint));
            if (isCompatibilityOverride) request.Headers.Add("X-HTTP-Method-Override", method.Method);
            // Any non-null body, even an empty anonymous object, is sent as JSON; new { }
            // serializes to "{}".
            if (body != null)
            {
                var json = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request);
            }
            catch (TaskCanceledException ex)
            {
                // The 30 second client timeout surfaces as TaskCanceledException; it and network
                // failures both map to status 0, so callers can tell them from HTTP errors.
                throw new ApiException("Tempo de conexao esgotado.", 0, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new ApiException("Falha de rede. Verifique sua conexao.", 0, ex);
            }

            // The body is read before the status check because ParseError needs it for the error
            // message.
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // A 401 from a public route such as login only throws; on any other route the
                // session is cleared and Unauthorized is raised before the exception.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !IsPublicRoute(endpoint))
                {
                    SessionService.Instance.Limpar();
                    Unauthorized?.Invoke();
                }

                throw new ApiException(ParseError(content, (int)response.StatusCode), (int)response.StatusCode);
            }

            // A successful response with an empty or whitespace body yields null rather than an
            // exception, so callers must handle a null result.
            return string.IsNullOrWhiteSpace(content)
                ? null
                : JsonConvert.DeserializeObject<T>(content, JsonSettings);
        }

        /// <summary>
        /// Thin wrappers that fix the HTTP verb; PutAsync and PatchAsync still reach the server as
        /// POST through the override in SendAsync.
        /// </summary>
        private Task<T?> GetAsync<T>(string endpoint) where T : class => SendAsync<T>(HttpMethod.Get, endpoint);
        private Task<T?> PostAsync<T>(string endpoint, object body) where T : class => SendAsync<T>(HttpMethod.Post, endpoint, body);
        private Task<T?> PutAsync<T>(string endpoint, object body) where T : class => SendAsync<T>(HttpMethod.Put, endpoint, body);
        private Task<T?> PatchAsync<T>(string endpoint, object body) where T : class => SendAsync<T>(HttpMethod.Patch, endpoint, body);

        /// <summary>
        /// Sends the overridden DELETE and discards the parsed response; failures still throw.
        /// Methods that need the response call SendAsync directly with HttpMethod.Delete.
        /// </summary>
        private async Task DeleteAsync(string endpoint)
        {
            await SendAsync<ApiResponse>(HttpMethod.Delete, endpoint);
        }

        /// <summary>
        /// Sends one file as multipart/form-data under fieldName, always by plain POST with no
        /// method override.
        /// </summary>
        private async Task<T?> UploadFileAsync<T>(string endpoint, string fieldName, string filePath) where T : class
        {
            SetAuth(endpoint);

            // File.OpenRead runs outside the try, so a missing or locked file throws its IO
            // exception as is rather than as ApiException.
            await using var stream = File.OpenRead(filePath);
            using var content = new MultipartFormDataContent();
            using var fileContent = new StreamContent(stream);
            // The part's content type comes only from the file extension, through
            // GetUploadMimeType.
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetUploadMimeType(filePath));
            content.Add(fileContent, fieldName, Path.GetFileName(filePath));

            HttpResponseMessage response;
            try
            {
                // BuildRequestUri is applied here too, so upload routes use the same request query
                // scheme as SendAsync.
                response = await _http.PostAsync(BuildRequestUri(endpoint), content);
            }
            catch (TaskCanceledException ex)
            {
                throw new ApiException("Tempo de conexao esgotado.", 0, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new ApiException("Falha de rede. Verifique sua conexao.", 0, ex);
            }

            var responseContent = await response.Content.ReadAsStringAsync();

            // A failed upload only throws ApiException, even on 401; the session is not cleared
            // and Unauthorized is not raised on this path.
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiException(ParseError(responseContent, (int)response.StatusCode), (int)response.StatusCode);
            }

            return string.IsNullOrWhiteSpace(responseContent)
                ? null
                : JsonConvert.DeserializeObject<T>(responseContent, JsonSettings);
        }

        /// <summary>
        /// Extension match is case-insensitive: "FOTO.JPG" gives image/jpeg, while an unknown or
        /// missing extension gives application/octet-stream.
        /// </summary>
        private static string GetUploadMimeType(string filePath)
        {
            return Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".pdf" => "application/pdf",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Prefers a message from the error body and otherwise falls back to a fixed text per
        /// status code.
        /// </summary>
        private static string ParseError(string json, int statusCode)
        {
            try
            {
                var obj = JObject.Parse(json);
                // Keys are tried in order erro, mensagem, message; the first that is present and
                // not blank wins.
                var msg = (string?)obj["erro"] ?? (string?)obj["mensagem"] ?? (string?)obj["message"];
                if (!string.IsNullOrWhiteSpace(msg)) return msg;
            }
            catch { }

            // Example: a 502 with an HTML body fails to parse and returns the server-unavailable
            // text, since 500 to 504 share one message; a 418 returns the generic text with 418 in
            // it.
            return statusCode switch
            {
                400 => "Dados invalidos.",
                401 => "Sessao expirada. Entre novamente.",
                403 => "Acesso negado.",
                404 => "Recurso nao encontrado.",
                409 => "Conflito com dados existentes.",
                413 => "Requisicao muito grande.",
                415 => "Formato de dados nao suportado.",
                429 => "Muitas tentativas. Aguarde um instante.",
                >= 500 and <= 504 => "Servidor indisponivel. Tente novamente.",
                _ => $"Erro inesperado ({statusCode})."
            };
        }

        /// <summary>
        /// Builds an escaped query string from key and value pairs and returns an empty string when
        /// nothing is left after filtering.
        /// </summary>
        private static string Query(params (string key, object? value)[] parameters)
        {
            // Pairs whose value is null or whose text is blank are dropped. Example: ("pagina",
            // 2), ("busca", null), ("q", "a b") gives "pagina=2&q=a%20b".
            var encoded = parameters
                .Where(p => p.value != null && !string.IsNullOrWhiteSpace(p.value.ToString()))
                .Select(p => $"{Uri.EscapeDataString(p.key)}={Uri.EscapeDataString(p.value!.ToString()!)}");
            return string.Join("&", encoded);
        }

        /// <summary>
        /// A public route, so this call works without a session token.
        /// </summary>
        public Task<ApiResponse?> Status() => GetAsync<ApiResponse>("status");

        /// <summary>
        /// The key is escaped here because the route itself is not escaped by BuildRequestUri.
        /// </summary>
        public Task<ItemResponse<ConfiguracaoDto>?> GetConfiguracao(string chave) =>
            GetAsync<ItemResponse<ConfiguracaoDto>>($"configuracoes/{Uri.EscapeDataString(chave)}");

        /// <summary>
        /// Login is public, so a wrong password yields an ApiException with the server's message
        /// and does not clear the session or raise Unauthorized.
        /// </summary>
        public Task<LoginResponse?> Login(LoginRequest req) => PostAsync<LoginResponse>("login", req);

        public Task<ItemResponse<UsuarioDto>?> GetMinhaConta() => GetAsync<ItemResponse<UsuarioDto>>("minha-conta");
        public Task<ApiResponse?> AlterarSenha(AlterarSenhaRequest req) => PutAsync<ApiResponse>("minha-conta/senha", req);
        public Task<FotoUploadResponse?> UploadMinhaFoto(string filePath) => UploadFileAsync<FotoUploadResponse>("minha-conta/foto", "foto", filePath);
        /// <summary>
        /// Calls SendAsync directly rather than DeleteAsync so the caller gets the parsed response.
        /// </summary>
        public Task<ApiResponse?> RemoverMinhaFoto() => SendAsync<ApiResponse>(HttpMethod.Delete, "minha-conta/foto");

        public Task<FotoUploadResponse?> UploadFotoUsuario(string usuarioId, string filePath) =>
            UploadFileAsync<FotoUploadResponse>($"usuarios/{usuarioId}/foto", "foto", filePath);

        public Task<ApiResponse?> RemoverFotoUsuario(string usuarioId) =>
            SendAsync<ApiResponse>(HttpMethod.Delete, $"usuarios/{usuarioId}/foto");

        public Task<ApiResponse?> SolicitarRecuperacao(RecuperacaoSolicitarRequest req) =>
            PostAsync<ApiResponse>("recuperacao/solicitar", req);

        public Task<ApiResponse?> RedefinirSenha(RecuperacaoRedefinirRequest req) =>
            PostAsync<ApiResponse>("recuperacao/redefinir", req);

        public Task<ApiResponse?> SolicitarCadastroIgreja(CadastroIgrejaRequest req) =>
            PostAsync<ApiResponse>("igrejas/solicitar", req);

        public Task<ApiResponse?> ConfirmarCadastroIgreja(ConfirmarCadastroRequest req) =>
            PostAsync<ApiResponse>("igrejas/confirmar", req);

        public Task<ApiResponse?> AtualizarIgreja(string id, IgrejaUpdateRequest req) =>
            PutAsync<ApiResponse>($"igrejas/{id}", req);

        public Task<IgrejaResponse?> ObterIgreja(string id) =>
            GetAsync<IgrejaResponse>($"igrejas/{id}");

        public Task<FotoUploadResponse?> UploadLogoIgreja(string igrejaId, string filePath) =>
            UploadFileAsync<FotoUploadResponse>($"igrejas/{igrejaId}/logo", "foto", filePath);

        public Task<ApiResponse?> RemoverLogoIgreja(string igrejaId) =>
            SendAsync<ApiResponse>(HttpMethod.Delete, $"igrejas/{igrejaId}/logo");

        public Task<ListaResponse<FaixaEtariaDto>?> ListarFaixasEtarias() => GetAsync<ListaResponse<FaixaEtariaDto>>("faixas-etarias");
        public Task<ItemResponse<FaixaEtariaDto>?> CriarFaixaEtaria(FaixaEtariaRequest req) => PostAsync<ItemResponse<FaixaEtariaDto>>("faixas-etarias", req);
        public Task<ItemResponse<FaixaEtariaDto>?> AtualizarFaixaEtaria(string id, FaixaEtariaRequest req) => PutAsync<ItemResponse<FaixaEtariaDto>>($"faixas-etarias/{id}", req);
        public Task ExcluirFaixaEtaria(string id) => DeleteAsync($"faixas-etarias/{id}");
        public Task<ApiResponse?> AlternarVisibilidadeFaixa(string id, VisibilidadeRequest req) => PatchAsync<ApiResponse>($"faixas-etarias/{id}/visibilidade", req);

        public Task<ListaResponse<ClasseDto>?> ListarClasses() => GetAsync<ListaResponse<ClasseDto>>("classes");
        public Task<ApiResponse?> CriarClasse(ClasseCreateRequest req) => PostAsync<ApiResponse>("classes", req);
        public Task<ApiResponse?> AtualizarClasse(string id, ClasseCreateRequest req) => PutAsync<ApiResponse>($"classes/{id}", req);
        public Task ExcluirClasse(string id) => DeleteAsync($"classes/{id}");

        /// <summary>
        /// Adds only the filters that are given; with neither, the route has no '?' at all.
        /// </summary>
        public Task<ListaResponse<AlunoDto>?> ListarAlunos(string? classeId = null, string? status = null)
        {
            var queryParts = new List<(string key, object? value)>();
            if (!string.IsNullOrWhiteSpace(classeId)) queryParts.Add(("classe_id", classeId));
            if (!string.IsNullOrWhiteSpace(status)) queryParts.Add(("status", status));

            // Example: classeId "7" and status null give "alunos?classe_id=7", which becomes
            // "?request=alunos&classe_id=7".
            var endpoint = queryParts.Count == 0 ? "alunos" : $"alunos?{Query(queryParts.ToArray())}";
            return GetAsync<ListaResponse<AlunoDto>>(endpoint);
        }

        /// <summary>
        /// An empty object is posted so the request carries a "{}" JSON body.
        /// </summary>
        public Task<ApiResponse?> ReativarAluno(string id) => PostAsync<ApiResponse>($"alunos/{id}/reativar", new { });
        public Task<ApiResponse?> CriarAluno(AlunoCreateRequest req) => PostAsync<ApiResponse>("alunos", req);
        public Task<ApiResponse?> AtualizarAluno(string id, AlunoCreateRequest req) => PutAsync<ApiResponse>($"alunos/{id}", req);
        public Task ExcluirAluno(string id) => DeleteAsync($"alunos/{id}");
        /// <summary>
        /// Tries the nested photo route first and, only when the server answers 405, retries once
        /// on the alunos-fotos route; any other failure propagates.
        /// </summary>
        public async Task<FotoUploadResponse?> UploadFotoAluno(string alunoId, string filePath)
        {
            try
            {
                return await UploadFileAsync<FotoUploadResponse>($"alunos/{alunoId}/foto", "foto", filePath);
            }
            catch (ApiException ex) when (ex.StatusCode == 405)
            {
                return await UploadFileAsync<FotoUploadResponse>($"alunos-fotos/{alunoId}", "foto", filePath);
            }
        }
        public Task<ApiResponse?> RemoverFotoAluno(string alunoId) =>
            SendAsync<ApiResponse>(HttpMethod.Delete, $"alunos/{alunoId}/foto");

        public Task<ListaResponse<LicaoDto>?> ListarLicoes() => GetAsync<ListaResponse<LicaoDto>>("licoes");
        public Task<ListaResponse<LicaoStatusDto>?> ListarLicoesStatus() => GetAsync<ListaResponse<LicaoStatusDto>>("licoes-status");
        public Task<RelatorioCreateResponse?> CriarLicao(LicaoCreateRequest req) => PostAsync<RelatorioCreateResponse>("licoes", req);
        public Task<ApiResponse?> AtualizarLicao(string id, LicaoCreateRequest req) => PutAsync<ApiResponse>($"licoes/{id}", req);
        public Task ExcluirLicao(string id) => DeleteAsync($"licoes/{id}");

        public Task<RelatorioCreateResponse?> EnviarRelatorio(RelatorioCreateRequest req) => PostAsync<RelatorioCreateResponse>("relatorios", req);
        public Task ExcluirRelatorio(string id) => DeleteAsync($"relatorios/{id}");
        public Task<ApiResponse?> AtualizarOferta(string id, AtualizarOfertaRequest req) => PatchAsync<ApiResponse>($"relatorios/{id}", req);
        /// <summary>
        /// One filter value; if licaoId is blank, Query returns an empty string and the endpoint
        /// ends in '?', which BuildRequestUri ignores.
        /// </summary>
        public Task<ListaResponse<ClasseStatusDto>?> BuscarStatusClasses(string licaoId) => GetAsync<ListaResponse<ClasseStatusDto>>($"relatorios?{Query(("licao_id", licaoId))}");
        public Task<RelatorioDetalheResponse?> BuscarRelatorioDetalhe(string licaoId, string classeId) => GetAsync<RelatorioDetalheResponse>($"relatorios?{Query(("licao_id", licaoId), ("classe_id", classeId))}");
        public Task<TesourariaResponse?> ObterTesouraria(string licaoId) => GetAsync<TesourariaResponse>($"tesouraria/{licaoId}");
        /// <summary>
        /// Both numbers are always non-null, so both parameters are always sent.
        /// </summary>
        public Task<TesourariaDashboardResponse?> ObterTesourariaDashboard(int ano, int trimestre) => GetAsync<TesourariaDashboardResponse>($"tesouraria?{Query(("ano", ano), ("trimestre", trimestre))}");
        public Task<ApiResponse?> CriarMovimentacaoFinanceira(FinanceiroMovimentoRequest req) => PostAsync<ApiResponse>("tesouraria/movimentacoes", req);
        public Task<ApiResponse?> AtualizarMovimentacaoFinanceira(string id, FinanceiroMovimentoRequest req) => PutAsync<ApiResponse>($"tesouraria/movimentacoes/{id}", req);
        public Task<ComprovanteUploadResponse?> UploadComprovanteMovimentacao(string movimentoId, string filePath) =>
            UploadFileAsync<ComprovanteUploadResponse>($"tesouraria/movimentacoes/{movimentoId}/comprovante", "comprovante", filePath);
        public Task<ApiResponse?> RemoverComprovanteMovimentacao(string movimentoId) =>
            SendAsync<ApiResponse>(HttpMethod.Delete, $"tesouraria/movimentacoes/{movimentoId}/comprovante");
        public Task<ApiResponse?> CorrigirOfertaTesouraria(string relatorioId, FinanceiroOfertaCorrecaoRequest req) => PatchAsync<ApiResponse>($"tesouraria/ofertas/{relatorioId}", req);
        public Task ExcluirMovimentacaoFinanceira(string id) => DeleteAsync($"tesouraria/movimentacoes/{id}");
        public Task<ApiResponse?> CriarContaFinanceira(FinanceiroContaRequest req) => PostAsync<ApiResponse>("tesouraria/contas", req);
        public Task<ApiResponse?> AtualizarContaFinanceira(string id, FinanceiroContaRequest req) => PutAsync<ApiResponse>($"tesouraria/contas/{id}", req);
        public Task ExcluirContaFinanceira(string id) => DeleteAsync($"tesouraria/contas/{id}");
        public Task<ApiResponse?> CriarFechamentoFinanceiro(FinanceiroFechamentoRequest req) => PostAsync<ApiResponse>("tesouraria/fechamentos", req);
        public Task ExcluirFechamentoFinanceiro(string id) => DeleteAsync($"tesouraria/fechamentos/{id}");
        public Task<ApiResponse?> TransferirEntreContas(FinanceiroTransferenciaRequest req) => PostAsync<ApiResponse>("tesouraria/transferencias", req);

        /// <summary>
        /// Null filters are skipped here. A whitespace classeId passes IsNullOrEmpty but is then
        /// dropped by Query, which can leave a bare '?' that BuildRequestUri discards.
        /// </summary>
        public Task<PedidosRevistaListResponse?> ListarPedidosRevista(string? classeId = null, int? ano = null, int? trimestre = null)
        {
            var parameters = new List<(string key, object? value)>();
            if (!string.IsNullOrEmpty(classeId)) parameters.Add(("classe_id", classeId));
            if (ano.HasValue) parameters.Add(("ano", ano.Value));
            if (trimestre.HasValue) parameters.Add(("trimestre", trimestre.Value));
            var qs = parameters.Count > 0 ? $"?{Query(parameters.ToArray())}" : "";
            return GetAsync<PedidosRevistaListResponse>($"tesouraria/pedidos-revista{qs}");
        }
        public Task<PedidoRevistaResponse?> ObterPedidoRevista(string id) => GetAsync<PedidoRevistaResponse>($"tesouraria/pedidos-revista/{id}");
        public Task<PedidoRevistaResponse?> CriarPedidoRevista(PedidoRevistaRequest req) => PostAsync<PedidoRevistaResponse>("tesouraria/pedidos-revista", req);
        public Task<PedidoRevistaResponse?> AtualizarPedidoRevista(string id, PedidoRevistaRequest req) => PutAsync<PedidoRevistaResponse>($"tesouraria/pedidos-revista/{id}", req);
        public Task ExcluirPedidoRevista(string id) => DeleteAsync($"tesouraria/pedidos-revista/{id}");

        public Task<RankingResponse?> ObterRanking(string licaoId) => GetAsync<RankingResponse>($"ranking/{licaoId}");

        public Task<ListaResponse<RelatorioGeralDto>?> ListarRelatoriosGerais() => GetAsync<ListaResponse<RelatorioGeralDto>>("relatorios-gerais");
        public Task<ApiResponse?> CriarRelatorioGeral(RelatorioGeralRequest req) => PostAsync<ApiResponse>("relatorios-gerais", req);
        public Task<ItemResponse<RelatorioGeralDto>?> ObterRelatorioGeral(string licaoId) => GetAsync<ItemResponse<RelatorioGeralDto>>($"relatorios-gerais/{licaoId}");
        public Task<ApiResponse?> AtualizarRelatorioGeral(string id, RelatorioGeralRequest req) => PutAsync<ApiResponse>($"relatorios-gerais/{id}", req);
        public Task ExcluirRelatorioGeral(string id) => DeleteAsync($"relatorios-gerais/{id}");

        public Task<ListaResponse<FrequenciaTrimestreDto>?> BuscarFrequenciasTrimestre(int ano, int trimestre) => GetAsync<ListaResponse<FrequenciaTrimestreDto>>($"frequencias-alunos/trimestre?{Query(("ano", ano), ("trimestre", trimestre))}");

        public Task<ItemResponse<AnalyticsResumoDto>?> GetAnalyticsResumo() => GetAsync<ItemResponse<AnalyticsResumoDto>>("analytics/resumo");
        public Task<ItemResponse<AnalyticsFrequenciaDto>?> GetAnalyticsFrequencia(int ano, int trimestre) => GetAsync<ItemResponse<AnalyticsFrequenciaDto>>($"analytics/frequencia-licoes?{Query(("ano", ano), ("trimestre", trimestre))}");
        public Task<ListaResponse<AnalyticsClasseStatsDto>?> GetAnalyticsClasses(int? ano = null, int? trimestre = null)
        {
            var endpoint = "analytics/classes-stats";
            // The period filter is applied only when both year and quarter are given; one alone is
            // ignored and the unfiltered route is requested.
            if (ano.HasValue && trimestre.HasValue) endpoint += $"?{Query(("ano", ano.Value), ("trimestre", trimestre.Value))}";
            return GetAsync<ListaResponse<AnalyticsClasseStatsDto>>(endpoint);
        }
        public Task<ListaResponse<ClasseFreqLicaoDto>?> GetClassesPorLicao(string licaoId) => GetAsync<ListaResponse<ClasseFreqLicaoDto>>($"analytics/classes-por-licao?{Query(("licao_id", licaoId))}");
        public Task<ListaResponse<AnalyticsProfessorDto>?> GetAnalyticsProfessores() => GetAsync<ListaResponse<AnalyticsProfessorDto>>("analytics/professores-stats");
        public Task<ListaResponse<AnalyticsAlunosFaltososDto>?> GetAnalyticsAlunosFaltosos(int ano, int trimestre) => GetAsync<ListaResponse<AnalyticsAlunosFaltososDto>>($"analytics/alunos-faltosos?{Query(("ano", ano), ("trimestre", trimestre))}");
        public Task<ListaResponse<AnalyticsRiscoEvasaoDto>?> GetAnalyticsRiscoEvasao(int ano, int trimestre) => GetAsync<ListaResponse<AnalyticsRiscoEvasaoDto>>($"analytics/risco-evasao?{Query(("ano", ano), ("trimestre", trimestre))}");
        public Task<ListaResponse<AnalyticsEngagementDto>?> GetAnalyticsEngagement(int ano, int trimestre) => GetAsync<ListaResponse<AnalyticsEngagementDto>>($"analytics/engagement?{Query(("ano", ano), ("trimestre", trimestre))}");
        public Task<ItemResponse<AnalyticsSaudeDto>?> GetAnalyticsSaude() => GetAsync<ItemResponse<AnalyticsSaudeDto>>("analytics/saude-ebd");

        /// <summary>
        /// Page and page size are always sent. Optional filters are dropped by Query when null or
        /// blank, and the dates go out as yyyy-MM-dd with the time part discarded.
        /// </summary>
        public Task<HistoricoResponse?> ListarHistorico(int pagina = 1, int porPagina = 20, string? entidade = null, string? acao = null, string? usuarioId = null, string? busca = null, DateTime? dataInicio = null, DateTime? dataFim = null, string? ordem = null) => GetAsync<HistoricoResponse>($"historico?{Query(("pagina", pagina), ("por_pagina", porPagina), ("entidade", entidade), ("acao", acao), ("usuario_id", usuarioId), ("busca", busca), ("data_inicio", dataInicio?.ToString("yyyy-MM-dd")), ("data_fim", dataFim?.ToString("yyyy-MM-dd")), ("ordem", ordem))}");
        public Task ExcluirHistorico(string id) => DeleteAsync($"historico/{id}");

        /// <summary>
        /// Defaults to the "ativos" filter; passing null or blank leaves "usuarios?", whose empty
        /// query BuildRequestUri drops, so no status filter is sent.
        /// </summary>
        public Task<ListaResponse<UsuarioDto>?> ListarUsuarios(string? status = "ativos") => GetAsync<ListaResponse<UsuarioDto>>($"usuarios?{Query(("status", status))}");
        public Task<ApiResponse?> CriarUsuario(UsuarioCreateRequest req) => PostAsync<ApiResponse>("usuarios", req);
        public Task<ApiResponse?> AtualizarUsuario(string id, UsuarioUpdateRequest req) => PutAsync<ApiResponse>($"usuarios/{id}", req);
        public Task ExcluirUsuario(string id) => DeleteAsync($"usuarios/{id}");
        public Task<ApiResponse?> ReativarUsuario(string id) => PostAsync<ApiResponse>($"usuarios/{id}/reativar", new { });
        public Task<ListaResponse<ClasseDto>?> ListarClassesDoUsuario(string usuarioId) => GetAsync<ListaResponse<ClasseDto>>($"usuarios/{usuarioId}/classes");
        public Task<ApiResponse?> AtualizarClassesDoUsuario(string usuarioId, UsuarioClassesUpdateRequest req) => PutAsync<ApiResponse>($"usuarios/{usuarioId}/classes", req);
        public Task<ApiResponse?> EnviarEmailBoasVindas(string usuarioId) => PostAsync<ApiResponse>($"usuarios/{usuarioId}/email-boas-vindas", new { });

        public Task<AssinaturaStatusResponse?> GetAssinaturaStatus() => GetAsync<AssinaturaStatusResponse>("assinaturas/status");
        public Task<SincronizarAssinaturaResponse?> SincronizarAssinatura(SincronizarAssinaturaRequest req) => PostAsync<SincronizarAssinaturaResponse>("assinaturas/sincronizar", req);

        /// <summary>
        /// Builds its query by hand rather than through Query: caixa and pagina are always sent,
        /// even if caixa is blank, while busca is added only when it is not blank.
        /// </summary>
        public Task<MensagensListResponse?> ListarMensagens(string caixa = "recebidas", string busca = "", int pagina = 1) { var endpoint = $"mensagens?caixa={Uri.EscapeDataString(caixa)}&pagina={pagina}"; if (!string.IsNullOrWhiteSpace(busca)) endpoint += $"&busca={Uri.EscapeDataString(busca)}"; return GetAsync<MensagensListResponse>(endpoint); }
        public Task<MensagemResumoResponse?> GetMensagensResumo() => GetAsync<MensagemResumoResponse>("mensagens/nao-lidas");
        public Task<ApiResponse?> EnviarMensagem(MensagemCreateRequest req) => PostAsync<ApiResponse>("mensagens", req);
        public Task<ApiResponse?> MarcarMensagemLida(string id) => PostAsync<ApiResponse>($"mensagens/{id}/lida", new { });
        public Task ExcluirMensagem(string id) => DeleteAsync($"mensagens/{id}");
    }
}
