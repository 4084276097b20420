/*
 * Drives a signed-in embedded browser to post content to social network groups, post a photo story
 * and collect lists of groups. It works by navigating pages, waiting fixed delays and running page
 * scripts whose quoted string replies pick the next step. AttachAsync must complete first: it
 * binds the browser to the persistent profile folder and hooks navigation, and until then every
 * other public method returns a failure result. After every completed navigation the login state
 * is re-evaluated into the shared AppState, and the publish, story and import methods re-check it
 * right after their own navigations so they stop on a security screen or a logged-out session.
 * Group posts branch on the detected group type into either a composer flow or a for-sale listing
 * flow, and all outcomes are reported through result objects rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaNo.Desktop.Services
{
    public sealed partial class WebViewPublisher : ObservableObject, IPublisher
    {
        /// <summary>
        /// Shared application state. SessionState is written here both by the navigation handler
        /// and by explicit checks, and the publish and import methods read it back right after
        /// their own checks, so the most recent writer decides what they see.
        /// </summary>
        private readonly AppState _appState;
        /// <summary>
        /// Null until AttachAsync runs. Every public entry point tests it and its CoreWebView2
        /// before use, so a call made earlier returns a failure result instead of throwing.
        /// </summary>
        private WebView2 _webView;
        /// <summary>
        /// Profile folder given to the WebView2 environment. Cookies and site data kept there let a
        /// login survive app restarts, and ClearSessionAsync wipes the browsing data of this same
        /// profile.
        /// </summary>
        private readonly string _userDataFolder;

        /// <summary>
        /// The toolkit's source generator turns this field into an IsInitialized property that
        /// raises PropertyChanged. It becomes true only at the end of AttachAsync and nothing in
        /// this class sets it back to false.
        /// </summary>
        [ObservableProperty]
        private bool _isInitialized;

        public WebViewPublisher(AppState appState, string userDataFolder)
        {
            _appState = appState;
            _userDataFolder = userDataFolder;
            // CreateDirectory does nothing when the folder already exists, so repeated
            // constructions over the same path do not fail. A path that cannot be created throws
            // here, before any browser work starts.
            Directory.CreateDirectory(_userDataFolder);
        }

        /// <summary>
        /// Must be awaited before any other member can do useful work. The environment is created
        /// on the profile folder first and then passed to EnsureCoreWebView2Async, so the browser
        /// core runs on that persistent profile.
        /// </summary>
        public async Task AttachAsync(WebView2 webView)
        {
            _webView = webView;
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                userDataFolder: _userDataFolder);
            await _webView.EnsureCoreWebView2Async(env);
            _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _webView.CoreWebView2.ScriptDialogOpening += (_, args) =>
            {
                // Accepting before-unload prompts lets a later Navigate leave a page that holds an
                // unsent draft, such as an open composer, without a dialog halting the flow. Other
                // dialog kinds get no handling here.
                if (args.Kind == Microsoft.Web.WebView2.Core.CoreWebView2ScriptDialogKind.Beforeunload)
                    args.Accept();
            };
            // Set last, after the core exists and both handlers are attached, so anything bound to
            // IsInitialized sees true only once scripts and navigation can run.
            IsInitialized = true;
        }

        /// <summary>
        /// Starts the login page and marks the session Desconectado at once. The post-navigation check
        /// then derives the real state from the loaded page. With no browser attached, only the
        /// state change happens.
        /// </summary>
        public void NavigateToLogin()
        {
            _webView?.CoreWebView2?.Navigate("https://www.facebook.com/login");
            _appState.SessionState = FacebookSessionState.Desconectado;
        }

        /// <summary>
        /// Clears the attached profile's browsing data, cookies included, so the next visit starts
        /// logged out. The state becomes Desconectado even when no browser is attached.
        /// </summary>
        public async Task ClearSessionAsync()
        {
            if (_webView?.CoreWebView2 != null)
            {
                await _webView.CoreWebView2.Profile.ClearBrowsingDataAsync();
            }
            _appState.SessionState = FacebookSessionState.Desconectado;
        }

        /// <summary>
        /// The check's task is discarded, so the event returns at once and the state update lands
        /// whenever the page script answers. Several quick navigations can therefore have checks
        /// finishing in any order.
        /// </summary>
        private void OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            _ = CheckSessionStateAsync();
        }

        /// <summary>
        /// Decides the session state in three tiers: URL patterns for security screens, then the
        /// login URL, then a DOM probe. For example, a source ending in /login/checkpoint/x
        /// contains both '/checkpoint/' and '/login' and resolves to VerificacaoNecessaria, because that
        /// test runs first.
        /// </summary>
        private async Task CheckSessionStateAsync()
        {
            if (_webView?.CoreWebView2 == null) return;
            // Lowercasing makes the substring tests case-insensitive. A null Source becomes an
            // empty string, which matches none of the URL patterns and falls through to the DOM
            // probe.
            var url = _webView.CoreWebView2.Source?.ToLowerInvariant() ?? "";

            // Tela de verificação de segurança (CAPTCHA, 2FA, checkpoint)
            if (url.Contains("/checkpoint/") ||
                url.Contains("/two_step_verification/") ||
                url.Contains("captcha") ||
                url.Contains("/confirm"))
            {
                _appState.SessionState = FacebookSessionState.VerificacaoNecessaria;
                return;
            }

            // Tela de login
            if (url.Contains("/login"))
            {
                _appState.SessionState = FacebookSessionState.Desconectado;
                return;
            }

            // Qualquer outra página: verifica se tem formulário de login visível
            try
            {
                // The probe returns 'logged_out' only when both an email field and a password
                // field exist. Otherwise any account, navigation or logout marker, or more than
                // 500 characters of body text, yields 'logged_in', and a sparse page yields
                // 'unknown'.
                var result = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    // Se está numa página de login, não está logado
    if (document.querySelector('input[name=""email""]') &&
        document.querySelector('input[name=""pass""]')) {
        return 'logged_out';
    }
    // Indicadores de sessão ativa (qualquer um serve)
    var indicators = [
        '[aria-label*=""conta""]', '[aria-label*=""account""]',
        '[aria-label*=""perfil""]', '[aria-label*=""profile""]',
        '[role=""navigation""]', '[aria-label=""Facebook""]',
        'div[role=""banner""]', '[data-pagelet]',
        'a[href*=""/me""]', 'a[href*=""logout""]'
    ];
    for (var sel of indicators) {
        if (document.querySelector(sel)) return 'logged_in';
    }
    // Se a página tem conteúdo substancial (não é tela de erro/login em branco)
    if (document.body.innerText.length > 500) return 'logged_in';
    return 'unknown';
})()");

                // ExecuteScriptAsync returns the script's value JSON-encoded, so a string reply
                // arrives wrapped in double quotes: "logged_out" becomes logged_out after the
                // trim.
                var state = result?.Trim('"');
                // Only an explicit 'logged_out' maps to Desconectado. Both 'logged_in' and 'unknown'
                // map to Conectado, and so does a script failure in the catch below.
                if (state == "logged_out")
                {
                    _appState.SessionState = FacebookSessionState.Desconectado;
                }
                else
                {
                    _appState.SessionState = FacebookSessionState.Conectado;
                }
            }
            catch
            {
                _appState.SessionState = FacebookSessionState.Conectado;
            }
        }

        /// <summary>
        /// True once AttachAsync has completed and the last session check found the user logged in.
        /// </summary>
        public Task<bool> IsSessionActiveAsync()
        {
            return Task.FromResult(IsInitialized && _appState.SessionState == FacebookSessionState.Conectado);
        }

        /// <summary>
        /// Posts one content item to one group and turns every page or script problem into a
        /// PublishAttemptResult. The first flag marks success and comes with the group URL. The
        /// second flag is set only for the security-check and inactive-session stops; per-group
        /// skips leave it false. Cancellation is observed at the delays and the file read.
        /// </summary>
        public async Task<PublishAttemptResult> PublishAsync(
            GroupInfo group, Content content, VariableContext variables, CancellationToken ct)
        {
            // Checked before any navigation. With no browser attached, the attempt fails without
            // setting the second flag.
            if (_webView?.CoreWebView2 == null)
                return new PublishAttemptResult(false, false, null, "Navegador não inicializado.");

            try
            {
                // 1. Navegar para o grupo
                _webView.CoreWebView2.Navigate(group.Url);
                // Navigate returns before the page loads, so a fixed four-second wait stands in
                // for load completion. If rendering is still under way, the checks below see only
                // what exists so far.
                await Task.Delay(4000, ct);

                // 2. Verificar estado da página (aprovação pendente, sem permissão, etc.)
                await CheckSessionStateAsync();

                // The explicit check awaited just above has finished before this read, so the
                // state reflects the group page rather than an earlier one. Both this stop and the
                // next set the second flag.
                if (_appState.SessionState == FacebookSessionState.VerificacaoNecessaria)
                {
                    return new PublishAttemptResult(false, true, null,
                        "Verificação de segurança detectada. Publicação pausada para intervenção manual.");
                }

                // Any state other than Conectado stops the attempt, including Desconectado after a
                // redirect to the login page.
                if (_appState.SessionState != FacebookSessionState.Conectado)
                {
                    return new PublishAttemptResult(false, true, null,
                        "Sessão não está ativa. Reconecte-se ao Facebook.");
                }

                // Verificar se há banner de aprovação pendente na página
                var estadoResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    var text = document.body.innerText || '';
    if (text.includes('Aguardando aprovação') || text.includes('Pending approval') ||
        text.includes('aguardando aprovação') || text.includes('pending approval')) {
        return 'has_pending';
    }
    if (text.includes('silenciado') || text.includes('muted') ||
        text.includes('não pode publicar') || text.includes(""can't post"")) {
        return 'muted';
    }
    if (text.includes('solicitação de participação está pendente') ||
        text.includes('membership is pending') ||
        text.includes('Cancelar solicitação') ||
        text.includes('Cancel request') ||
        text.includes('Participar do grupo') ||
        text.includes('Join group') ||
        text.includes('Explorar grupos')) {
        return 'not_member';
    }
    return 'ok';
})()");

                // The page-state probe searches the whole body text in Portuguese and English and
                // reports the first category that matches, in a fixed order: pending approval,
                // then muted, then not a member, otherwise 'ok'. Each match below is a per-group
                // skip, so the second flag stays false.
                var estadoStr = estadoResult?.Trim('"');
                if (estadoStr?.Contains("has_pending") == true)
                {
                    return new PublishAttemptResult(false, false, null,
                        "Grupo já tem post aguardando aprovação. Pulando.");
                }
                if (estadoStr?.Contains("muted") == true)
                {
                    return new PublishAttemptResult(false, false, null,
                        "Sem permissão para publicar neste grupo (silenciado). Pulando.");
                }
                if (estadoStr?.Contains("not_member") == true)
                {
                    return new PublishAttemptResult(false, false, null,
                        "Não é membro deste grupo (solicitação pendente ou não aceito). Pulando.");
                }

                // Resolver texto
                var texto = VariableResolver.Resolve(content.Texto, variables);
                // Serializing produces a quoted JSON string literal, which is also a valid
                // JavaScript string literal. Text with a line break between 'linha 1' and 'linha
                // 2' becomes "linha 1\nlinha 2", quotes included, ready to be spliced into the
                // marketplace fill script.
                var textoEscaped = JsonSerializer.Serialize(texto);

                // 3. Detectar tipo do grupo: Discussão ou Compra/Venda
                var tipoResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    var hasDiscussao = false;
    var hasVenda = false;

    // Analisa APENAS as abas de navegação do grupo (links tab/nav)
    var navLinks = document.querySelectorAll('[role=""tablist""] a, [role=""tab""], [role=""navigation""] a');
    for (var link of navLinks) {
        var t = (link.textContent || '').trim().toLowerCase();
        if (t === 'discussão' || t === 'discussion') hasDiscussao = true;
        if (t === 'compra e venda' || t === 'buy and sell' || t === 'buy/sell') hasVenda = true;
    }

    // Se não achou nas abas, procura links diretos
    if (!hasDiscussao && !hasVenda) {
        var allLinks = document.querySelectorAll('a');
        for (var link of allLinks) {
            var t = (link.textContent || '').trim().toLowerCase();
            var href = link.href || '';
            if ((t === 'discussão' || t === 'discussion') && href.includes('/groups/')) hasDiscussao = true;
            if ((t === 'compra e venda' || t === 'buy and sell') && href.includes('/groups/')) hasVenda = true;
        }
    }

    // REGRA: tem discussão → usa discussão. Só marketplace se NÃO tem discussão mas tem venda.
    if (hasDiscussao) return 'discussion|d' + (hasVenda ? 'v' : '');
    if (hasVenda) return 'marketplace|v';
    // Se não detectou abas, verifica se há botão ""Vender algo"" visível
    if (document.body.innerText.includes('Vender algo')) return 'marketplace|fallback';
    return 'discussion|default';
})()");

                // Only marketplace replies divert, and the type script prefers discussion whenever
                // a discussion tab exists. With tabs 'Discussão' and 'Compra e venda' it returns
                // 'discussion|dv' and stays here. 'Buy and sell' alone returns 'marketplace|v',
                // and no tabs with visible 'Vender algo' text returns 'marketplace|fallback'. A
                // null reply counts as discussion.
                var isMarketplace = tipoResult?.Contains("marketplace") == true;

                if (isMarketplace)
                {
                    // The resolved text is passed both raw and as a JS literal; the marketplace
                    // fill script uses the literal as the listing description.
                    return await PublishMarketplaceAsync(content, texto, textoEscaped, group, ct);
                }

                // === LÓGICA DISCUSSÃO ===
                // 4. Clica no campo de publicação
                await Task.Delay(4000, ct);
                // Opens the composer by clicking the first button-like element whose text or
                // aria-label matches a 'write something' or 'create post' prompt. Failing that, it
                // clicks the first element whose aria-label contains 'Criar' or 'Create'.
                var inputClicked = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    // Estratégia 1: Placeholder ""Escreva algo..."" ou ""Write something...""
    const placeholders = document.querySelectorAll('[role=""button""], [tabindex=""0""]');
    for (const el of placeholders) {
        const text = el.textContent?.toLowerCase() || '';
        const aria = (el.getAttribute('aria-label') || '').toLowerCase();
        if (text.includes('escreva algo') || text.includes('write something') ||
            text.includes('no que você está pensando') || text.includes(""what's on your mind"") ||
            aria.includes('escreva algo') || aria.includes('create a post') ||
            aria.includes('criar uma publicação')) {
            el.click();
            return 'clicked_placeholder';
        }
    }
    // Estratégia 2: Div com aria-label de criar publicação
    const createPost = document.querySelector('[aria-label*=""Criar""], [aria-label*=""Create""]');
    if (createPost) { createPost.click(); return 'clicked_create'; }
    return 'not_found';
})()");

                // Only 'not_found' ends the attempt; either click reply continues.
                if (inputClicked?.Contains("not_found") == true)
                    return new PublishAttemptResult(false, false, null,
                        "Não foi possível encontrar o campo de publicação no grupo. Pulando.");

                // Gives the composer dialog three seconds to open before the editor is searched.
                await Task.Delay(3000, ct);

                // 5. Focar no editor lexical (evita clicar no campo de comentários)
                var editorResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"
                (function() {
                    var candidates = document.querySelectorAll('div[data-lexical-editor][role=""textbox""]');
                    for (var ed of candidates) {
                        if (ed.offsetParent === null) continue;
                        var aria = (ed.getAttribute('aria-label') || '').toLowerCase();
                        if (aria.includes('coment') || aria.includes('comment')) continue;
                        if (ed.offsetWidth >= 400) {
                            ed.focus();
                            ed.click();
                            // Posiciona cursor
                            var sel = window.getSelection();
                            var range = document.createRange();
                            range.selectNodeContents(ed);
                            range.collapse(false);
                            sel.removeAllRanges();
                            sel.addRange(range);
                            return 'focused_' + ed.offsetWidth;
                        }
                    }
                    // Fallback: qualquer lexical editor grande
                    for (var ed of candidates) {
                        if (ed.offsetParent !== null && ed.offsetWidth >= 300) {
                            ed.focus();
                            ed.click();
                            return 'focused_fallback';
                        }
                    }
                    return 'editor_not_found';
                })()");

                // The editor probe prefers a visible rich-text box at least 400 px wide whose
                // aria-label is not a comment box. It focuses that box and collapses the selection
                // to its end, so inserted text lands after any existing content. A second pass
                // accepts any visible box at least 300 px wide. The reply 'editor_not_found'
                // contains 'not_found', which ends the attempt.
                if (editorResult?.Contains("not_found") == true)
                    return new PublishAttemptResult(false, false, null,
                        "Não foi possível encontrar o editor de texto. Pulando.");

                // Short pause so focus and selection settle before text is sent to whatever
                // element has focus.
                await Task.Delay(500, ct);

                // 6. Inserir texto via CDP Input.insertText (método que funciona com Lexical)
                // Builds the JSON parameters for the DevTools call: text Oi becomes {"text":
                // "Oi"}. The serialized literal already carries its own quotes and escapes, so
                // quotes or line breaks in the text keep the object valid.
                var cdpParams = "{\"text\": " + textoEscaped + "}";
                try
                {
                    // Input.insertText delivers the string as native text input to the focused
                    // element, so the editor's own input handling processes it as typed text. This
                    // is why the focus step must run first.
                    await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.insertText", cdpParams);
                }
                catch (Exception cdpEx)
                {
                    // A DevTools failure becomes a skip result carrying its message instead of
                    // reaching the outer catch.
                    return new PublishAttemptResult(false, false, null,
                        "Não foi possível inserir o texto via CDP. Erro: " + cdpEx.Message);
                }

                await Task.Delay(1500, ct);

                // Verification passes if any visible editor whose aria-label lacks 'coment' holds
                // some text. It does not compare that text with what was inserted.
                var verifyResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"
                (function() {
                    var candidates = document.querySelectorAll('div[data-lexical-editor][role=""textbox""]');
                    for (var ed of candidates) {
                        if (ed.offsetParent === null) continue;
                        var aria = (ed.getAttribute('aria-label') || '').toLowerCase();
                        if (aria.includes('coment')) continue;
                        if (ed.textContent && ed.textContent.length > 0) return 'has_text';
                    }
                    return 'empty';
                })()
            ");
                if (verifyResult?.Contains("empty") == true)
                {
                    return new PublishAttemptResult(false, false, null,
                        "Não foi possível inserir o texto no editor. Grupo pulado.");
                }

                // 7. Anexar foto via DataTransfer no input[type=file] (falha aqui não impede a publicação)
                var midiaPath = content.Midias?.FirstOrDefault(m =>
                    m.Tipo == MediaKind.Imagem || m.Tipo == MediaKind.Album)?.CaminhoLocal;

                // The photo is optional here. Only the first Imagem or Album picture is used, a
                // missing path or file skips this block, and any exception inside it is swallowed,
                // so the post continues with text only.
                if (!string.IsNullOrEmpty(midiaPath) && File.Exists(midiaPath))
                {
                    try
                    {
                        // The whole file is read and base64-encoded into the script string, so the
                        // script grows by about four characters for every three bytes of image.
                        var imagemBytes = await File.ReadAllBytesAsync(midiaPath, ct);
                        var base64 = Convert.ToBase64String(imagemBytes);
                        var mime = GetMimeType(midiaPath);
                        var filename = Path.GetFileName(midiaPath);

                        // Refoca o editor antes de anexar
                        await _webView.CoreWebView2.ExecuteScriptAsync(@"
                        (function() {
                            var eds = document.querySelectorAll('div[data-lexical-editor][role=""textbox""]');
                            for (var ed of eds) {
                                if (ed.offsetParent === null) continue;
                                var aria = (ed.getAttribute('aria-label') || '').toLowerCase();
                                if (aria.includes('coment')) continue;
                                if (ed.offsetWidth >= 400) { ed.focus(); ed.click(); return; }
                            }
                        })()");

                        await Task.Delay(800, ct);

                        // Backslashes are doubled before quotes are escaped, so the backslashes
                        // added for quotes are not doubled again. For example, a"b.jpg becomes
                        // a\"b.jpg inside the double-quoted JS argument. Base64 output and the
                        // MIME value from GetMimeType contain no quotes and are passed unescaped.
                        var filenameEscaped = filename.Replace("\\", "\\\\").Replace("\"", "\\\"");
                        // The injected function looks for a file input whose accept mentions image
                        // or *, else the first visible one, else the first on the page. It
                        // rebuilds the bytes into a File, assigns it through a DataTransfer, and
                        // fires bubbling change and input events so the page reacts as if a file
                        // had been chosen. Its 'sem_input' or 'erro:' reply is not read.
                        var injectScript = "\n" +
                            @"(function(base64, mime, filename) {
    try {
        // Procura input[type=file] que aceita imagens
        var fileInputs = document.querySelectorAll('input[type=""file""]');
        var targetInput = null;
        for (var i = 0; i < fileInputs.length; i++) {
            var inp = fileInputs[i];
            if (inp.accept && (inp.accept.includes('image') || inp.accept.includes('*'))) {
                targetInput = inp;
                break;
            }
            if (inp.offsetParent !== null && inp.offsetWidth > 0) {
                targetInput = inp;
                break;
            }
        }
        if (!targetInput && fileInputs.length > 0) {
            targetInput = fileInputs[0];
        }
        if (!targetInput) {
            return 'sem_input';
        }

        // Converte base64 → Uint8Array → File → DataTransfer
        var bin = atob(base64);
        var bytes = new Uint8Array(bin.length);
        for (var i = 0; i < bin.length; i++) {
            bytes[i] = bin.charCodeAt(i);
        }
        var file = new File([bytes], filename, { type: mime });
        var dt = new DataTransfer();
        dt.items.add(file);
        targetInput.files = dt.files;
        targetInput.dispatchEvent(new Event('change', { bubbles: true }));
        targetInput.dispatchEvent(new Event('input', { bubbles: true }));
        return 'ok';
    } catch (e) {
        return 'erro:' + e.message;
    }
})" + $"(\"{base64}\", \"{mime}\", \"{filenameEscaped}\");";

                        await _webView.CoreWebView2.ExecuteScriptAsync(injectScript);

                        // Fixed five seconds for the page to take the upload before any further
                        // step.
                        await Task.Delay(5000, ct); // espera upload da foto
                    }
                    catch { }
                }

                // This extra two-second pause runs whether or not a photo was attached, just
                // before the publish-button search.
                await Task.Delay(2000, ct);

                // 8. Clicar em Publicar
                var result = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    const buttons = document.querySelectorAll('[role=""button""], button');
    for (const btn of buttons) {
        const text = (btn.textContent || '').trim().toLowerCase();
        const aria = (btn.getAttribute('aria-label') || '').toLowerCase();
        if ((text === 'publicar' || text === 'post' || text === 'postar' ||
             text.includes('postar') || text.includes('publicar') ||
             aria === 'publicar' || aria === 'post' || aria === 'postar') &&
            btn.offsetParent !== null &&
            btn.offsetWidth > 50) {
            btn.click();
            return 'published';
        }
    }
    return 'button_not_found';
})()");

                // The button script clicks the first visible element wider than 50 px whose text
                // is or contains 'publicar' or 'postar', whose text equals 'post', or whose
                // aria-label is one of those three words. The five-second wait comes before the
                // reply is checked, so a successful click has time to submit before the next
                // navigation.
                await Task.Delay(5000, ct);

                if (result?.Contains("not_found") == true)
                {
                    return new PublishAttemptResult(false, false, null,
                        "Texto inserido mas não encontrou o botão Publicar. Pulando.");
                }

                // Success puts the group URL in the third slot and leaves the message null.
                return new PublishAttemptResult(true, false, group.Url, null);
            }
            catch (OperationCanceledException)
            {
                // Raised by the delays and the file read when the token is cancelled; the browser
                // is left on whatever page it reached.
                return new PublishAttemptResult(false, false, null, "Cancelado pelo usuário.");
            }
            catch (Exception ex)
            {
                return new PublishAttemptResult(false, false, null, $"Erro: {ex.Message}");
            }
        }

        /// <summary>
        /// Fluxo dedicado para grupos tipo Marketplace (Compra e Venda).
        /// 1. Clica botão verde "Vender algo" (topo do grupo)
        /// 2. Aguarda modal "O que você quer vender?" abrir
        /// 3. Clica opção "Item para venda" (primeiro card grande do modal)
        /// 4. Abre file dialog nativo com NativeMethods (foto obrigatória)
        /// 5. Preenche: Título, Preço (simulando digitação real p/ disparar validação)
        /// 6. Seleciona Condição = "Novo" (dropdown)
        /// 7. Clica em "Mais detalhes" para revelar textarea e preenche a descrição
        /// 8. Clica em "Avançar" e depois em "Publicar"
        /// </summary>
        private async Task<PublishAttemptResult> PublishMarketplaceAsync(
            Content content, string texto, string textoEscaped, GroupInfo group, CancellationToken ct)
        {
            // The listing title falls back to the internal title when no listing title is set, and
            // the price defaults to "0". Both are serialized to JS string literals; a price of
            // 150,00 becomes "150,00" with its quotes, for splicing into the fill script.
            var titulo = content.TituloAnuncio ?? content.TituloInterno;
            var tituloEscaped = JsonSerializer.Serialize(titulo);
            var precoStr = content.Preco ?? "0";
            var precoEscaped = JsonSerializer.Serialize(precoStr);

            // 1. Verifica se tem foto para marketplace (obrigatório)
            var imagePath = content.Midias?.FirstOrDefault(m => m.Tipo == MediaKind.Imagem || m.Tipo == MediaKind.Album)?.CaminhoLocal;
            // The photo check runs before any click, so a missing image skips the group without
            // touching the page. Unlike the discussion flow, a listing does not proceed without a
            // photo.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return new PublishAttemptResult(false, false, null,
                    "Grupos de compra/venda exigem pelo menos uma foto. Adicione uma imagem ao conteúdo na aba Conteúdos.");

            // === PASSO 1: Clica no botão verde "Vender algo" ===
            // Mapeado ao vivo: o botão está no topo do grupo, posição ~(55, 655) dependendo do tema.
            // Estratégia robusta: busca o TEXT node "Vender algo" → sobe até o container clicável.
            var sellResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    // Estratégia: encontra o SPAN/texto ""Vender algo"" e sobe até achar o pai clicável
    const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
        const text = walker.currentNode.textContent.trim();
        if (text === 'Vender algo' || text === 'Sell Something' || text === 'Sell something') {
            // Encontrou o texto. Agora sobe na árvore para achar o container clicável
            let el = walker.currentNode.parentElement;
            for (let i = 0; i < 8 && el; i++) {
                // Clica no elemento e em todos os pais até o nível do card
                if (el.offsetWidth > 100) {
                    el.click();
                    return 'clicked_parent_' + i;
                }
                el = el.parentElement;
            }
            // Se não achou pai grande, clica no próprio span
            walker.currentNode.parentElement.click();
            return 'clicked_span';
        }
    }
    return 'not_found';
})()");

            // The sell-button script walks text nodes for an exact 'Vender algo' or 'Sell
            // something' label. It clicks the nearest of up to eight ancestors wider than 100 px,
            // else the label's own parent. Only a missing label stops the flow here.
            if (sellResult?.Contains("not_found") == true)
                return new PublishAttemptResult(false, false, null,
                    "Botão 'Vender algo' não encontrado.");

            // Four seconds for the type-selection modal to open before the option is searched.
            await Task.Delay(4000, ct); // espera modal abrir

            // === PASSO 2: Clica opção "Item para venda" ===
            // Mesma estratégia: busca o texto "Item para venda" e sobe até o card inteiro.
            var itemResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    // Mesma abordagem: busca o texto ""Item para venda"" e sobe até o card clicável
    const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
        const text = walker.currentNode.textContent.trim();
        if (text === 'Item para venda' || text === 'Item for Sale' || text === 'Item for sale') {
            let el = walker.currentNode.parentElement;
            for (let i = 0; i < 8 && el; i++) {
                if (el.offsetWidth > 100 && el.offsetHeight > 60) {
                    el.click();
                    return 'clicked_item_' + i;
                }
                el = el.parentElement;
            }
            walker.currentNode.parentElement.click();
            return 'clicked_item_span';
        }
    }
    // Fallback final: clica no primeiro card grande dentro de qualquer dialog/modal
    const dialog = document.querySelector('[role=""dialog""]');
    if (dialog) {
        const divs = dialog.querySelectorAll('div');
        for (const d of divs) {
            if (d.offsetWidth > 120 && d.offsetHeight > 80 &&
                d.offsetWidth < 400 && d.children.length < 8) {
                d.click();
                return 'clicked_fallback_card';
            }
        }
    }
    return 'not_found';
})()");

            // The option click needs an ancestor wider than 100 px and taller than 60 px. Without
            // the label, the script clicks the first div inside a dialog that is between 120 and
            // 400 px wide, over 80 px tall and has fewer than eight children.
            if (itemResult?.Contains("not_found") == true)
                return new PublishAttemptResult(false, false, null,
                    "Não conseguiu selecionar 'Item para venda'.");

            await Task.Delay(4000, ct); // espera formulário aparecer

            // === PASSO 3: Clica em "Adicione fotos" para abrir file dialog nativo ===
            // O file dialog nativo do Windows precisa de NativeMethods (Win32 API)
            // Clica no elemento "Adicione fotos" (que abre o seletor de arquivo) e aguarda
            var fileDialogTask = NativeMethods.FillFileDialogAsync(imagePath, 12000);

            // The NativeMethods task is started before this click script and awaited after it, so
            // it is already pending when the click runs. The click script's own reply is ignored;
            // only that task's boolean decides whether the listing continues.
            await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    // Tenta clicar na área ""Adicione fotos""
    var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
        var t = walker.currentNode.textContent.trim();
        if (t === 'Adicione fotos' || t === 'Add photos' || t === 'Add Photos') {
            var el = walker.currentNode.parentElement;
            for (var i = 0; i < 5 && el; i++) {
                if (el.offsetWidth > 50) { el.click(); return 'clicked_area'; }
                el = el.parentElement;
            }
        }
    }
    // Fallback: clica em qualquer input[type=file]
    var fi = document.querySelector('input[type=""file""][accept*=""image""]');
    if (!fi) fi = document.querySelector('input[type=""file""]');
    if (fi) { fi.click(); return 'clicked_input'; }
    return 'not_found';
})()");

            if (!await fileDialogTask)
            {
                return new PublishAttemptResult(false, false, null,
                    "Não conseguiu anexar a foto (file dialog não abriu). Pulando.");
            }

            // Five seconds for the attached image to be processed before the form fields are
            // filled.
            await Task.Delay(5000, ct); // espera a imagem processar

            // === PASSO 4: Preenche todos os campos interagindo nativamente ===
            var fillScript = @"
            (async function() {
                const titulo = " + tituloEscaped + @";
                const preco = " + precoEscaped + @";
                const descricao = " + textoEscaped + @";
                var result = [];

                // Função que simula digitação real em input React
                function typeInInput(input, text) {
                    input.focus();
                    input.click();
                    var nativeSetter = Object.getOwnPropertyDescriptor(
                        window.HTMLInputElement.prototype, 'value').set;
                    nativeSetter.call(input, text);
                    input.dispatchEvent(new Event('focus', { bubbles: true }));
                    input.dispatchEvent(new Event('input', { bubbles: true }));
                    input.dispatchEvent(new Event('change', { bubbles: true }));
                    input.dispatchEvent(new Event('blur', { bubbles: true }));
                }

                function sleep(ms) { return new Promise(r => setTimeout(r, ms)); }

                // 1. Pega todos os inputs visíveis
                var allInputs = document.querySelectorAll('input');
                var visible = [];
                for (var i = 0; i < allInputs.length; i++) {
                    var inp = allInputs[i];
                    if (inp.type === 'hidden' || inp.type === 'file' || inp.type === 'checkbox' ||
                        inp.type === 'radio' || inp.type === 'submit') continue;
                    if (inp.offsetParent === null) continue;
                    if (inp.offsetWidth < 50) continue;
                    visible.push(inp);
                }

                // 2. Primeiro input = Título
                if (visible.length >= 1) {
                    typeInInput(visible[0], titulo);
                    result.push('titulo');
                }
                await sleep(500);

                // 3. Segundo input = Preço
                if (visible.length >= 2) {
                    typeInInput(visible[1], preco);
                    result.push('preco');
                }
                await sleep(500);

                // 4. Condição: clica no dropdown e seleciona 'Novo'
                var selects = document.querySelectorAll('[role=""combobox""], [role=""listbox""], select, [aria-haspopup=""listbox""]');
                var condDropdown = null;
                for (var s of selects) {
                    if (s.offsetParent !== null && s.offsetWidth > 50) {
                        condDropdown = s;
                        break;
                    }
                }
                // Se não achou combobox, procura o div com texto 'Condição'
                if (!condDropdown) {
                    var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
                    while (walker.nextNode()) {
                        if (walker.currentNode.textContent.trim() === 'Condição') {
                            var el = walker.currentNode.parentElement;
                            for (var x = 0; x < 5 && el; x++) {
                                if (el.offsetWidth > 100) { condDropdown = el; break; }
                                el = el.parentElement;
                            }
                            break;
                        }
                    }
                }
                if (condDropdown) {
                    condDropdown.click();
                    await sleep(1000);
                    // Procura opção 'Novo' / 'New' na lista que apareceu
                    var options = document.querySelectorAll('[role=""option""], [role=""menuitem""], [role=""listbox""] div');
                    var found = false;
                    for (var opt of options) {
                        var t = (opt.textContent || '').trim().toLowerCase();
                        if (t === 'novo' || t === 'new' || t === 'novo(a)') {
                            opt.click();
                            result.push('condicao');
                            found = true;
                            break;
                        }
                    }
                    // Fallback: clica no primeiro item da lista (geralmente é 'Novo')
                    if (!found) {
                        var listItems = document.querySelectorAll('[role=""option""]');
                        if (listItems.length > 0) {
                            listItems[0].click();
                            result.push('condicao_first');
                        }
                    }
                    await sleep(500);
                }

                // 5. Abrir 'Mais detalhes' e preencher descrição
                var maisDetalhes = null;
                var walker2 = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
                while (walker2.nextNode()) {
                    var txt = walker2.currentNode.textContent.trim();
                    if (txt === 'Mais detalhes' || txt === 'More details') {
                        var el2 = walker2.currentNode.parentElement;
                        for (var y = 0; y < 5 && el2; y++) {
                            if (el2.offsetWidth > 100) { maisDetalhes = el2; break; }
                            el2 = el2.parentElement;
                        }
                        break;
                    }
                }
                if (maisDetalhes) {
                    maisDetalhes.click();
                    await sleep(1500);

                    // Agora procura textarea ou input de descrição
                    var textareas = document.querySelectorAll('textarea');
                    var descField = null;
                    for (var ta of textareas) {
                        if (ta.offsetParent !== null && ta.offsetWidth > 100) {
                            descField = ta;
                            break;
                        }
                    }
                    if (descField) {
                        descField.focus();
                        var taSetter = Object.getOwnPropertyDescriptor(
                            window.HTMLTextAreaElement.prototype, 'value').set;
                        taSetter.call(descField, descricao);
                        descField.dispatchEvent(new Event('input', { bubbles: true }));
                        descField.dispatchEvent(new Event('change', { bubbles: true }));
                        result.push('descricao');
                    } else {
                        // Tenta qualquer novo input que apareceu
                        var newInputs = document.querySelectorAll('input, [contenteditable=""true""]');
                        for (var ni of newInputs) {
                            if (ni.offsetParent !== null && ni.offsetWidth > 200 && !visible.includes(ni)) {
                                ni.focus();
                                if (ni.tagName === 'INPUT') {
                                    var niSetter = Object.getOwnPropertyDescriptor(
                                        window.HTMLInputElement.prototype, 'value').set;
                                    niSetter.call(ni, descricao);
                                } else {
                                    document.execCommand('insertText', false, descricao);
                                }
                                ni.dispatchEvent(new Event('input', { bubbles: true }));
                                result.push('descricao_input');
                                break;
                            }
                        }
                    }
                }

                return result.length > 0 ? 'filled:' + result.join(',') : 'no_fields';
            })()";

            // The fill script assigns fields by position among visible text inputs, meaning not
            // hidden, file, checkbox, radio or submit and at least 50 px wide. The first input
            // gets the title and the second gets the price. Values are set through the prototype's
            // native value setter followed by bubbling events, so frameworks that track input
            // values register the change. The script then sets the condition dropdown to 'novo',
            // 'new' or 'novo(a)', or to the first option, and opens 'Mais detalhes' to write the
            // description.
            // The fill script is async, and ExecuteScriptAsync would return its promise as "{}", so
            // it runs through Runtime.evaluate, which waits for the promise and returns its value.
            var fillResult = await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = fillScript, awaitPromise = true, returnByValue = true }));
            // Five more seconds let the form settle before the next button is searched.
            await Task.Delay(5000, ct);

            if (fillResult?.Contains("no_fields") == true)
            {
                return new PublishAttemptResult(false, false, null,
                    "Formulário de venda abriu mas não foi possível preencher os campos. Verifique manualmente.");
            }

            await Task.Delay(1000, ct);

            // Clicks the first visible, not-disabled button whose entire text is 'avançar',
            // 'next', 'publicar' or 'post'.
            var nextBtnResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    const buttons = document.querySelectorAll('[role=""button""], button');
    for (const btn of buttons) {
        const text = (btn.textContent || '').trim().toLowerCase();
        if ((text === 'avançar' || text === 'next' || text === 'publicar' || text === 'post') &&
            btn.offsetParent !== null && !btn.disabled) {
            btn.click();
            return 'clicked_next';
        }
    }
    return 'not_found';
})()");

            if (nextBtnResult?.Contains("not_found") == true)
            {
                return new PublishAttemptResult(false, false, null,
                    "Campos preenchidos mas botão 'Avançar' não encontrado. Verifique manualmente.");
            }

            await Task.Delay(5000, ct); // espera o próximo estado do form

            // === PASSO 5: Clica em "Publicar" final ===
            bool clicouPublicar = false;
            // Up to five attempts at the final button. A click waits three seconds and ends the
            // loop; a miss waits two seconds and retries, so misses alone add up to ten seconds.
            // Besides publish words, the script accepts 'concluir' and 'done', and it matches
            // aria-labels as well as text.
            for (int tentativa = 0; tentativa < 5 && !clicouPublicar; tentativa++)
            {
                var publicarResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    const buttons = document.querySelectorAll('[role=""button""], button, [aria-label]');
    for (const btn of buttons) {
        const text = (btn.textContent || '').trim().toLowerCase();
        const aria = (btn.getAttribute('aria-label') || '').trim().toLowerCase();
        if ((text === 'publicar' || text === 'publish' || text === 'post' ||
             text === 'postar' || text === 'concluir' || text === 'done' ||
             aria === 'publicar' || aria === 'post') &&
            btn.offsetParent !== null && btn.offsetWidth > 40) {
            btn.click();
            return 'published';
        }
    }
    return 'no_btn';
})()");

                if (publicarResult?.Contains("published") == true)
                {
                    clicouPublicar = true;
                    await Task.Delay(3000, ct);
                }
                else
                {
                    await Task.Delay(2000, ct);
                }
            }

            if (!clicouPublicar)
            {
                return new PublishAttemptResult(false, false, null,
                    "Campos preenchidos mas botão 'Publicar' final não encontrado. Verifique manualmente.");
            }

            await Task.Delay(3000, ct);
            return new PublishAttemptResult(true, false, group.Url, null);
        }

        private async Task CopyTextToClipboardAsync(string text)
        {
            if (_webView?.CoreWebView2 == null) return;
            // The text is serialized to a JS literal before splicing, and the call only runs when
            // navigator.clipboard exists, so pages without that API simply evaluate to false.
            var jsStr = JsonSerializer.Serialize(text);
            await _webView.CoreWebView2.ExecuteScriptAsync(
                $"navigator.clipboard && navigator.clipboard.writeText({jsStr});");
        }

        // ============================================================
        // IMPORTAÇÃO DE GRUPOS VIA WEBVIEW2
        // ============================================================

        /// <summary>
        /// Busca grupos aceitos do usuário navegando em facebook.com/groups/joins
        /// e extraindo nome + URL do DOM.
        /// </summary>
        public async Task<GroupImportResult> ImportUserGroupsAsync(CancellationToken ct = default)
        {
            // Both guards read existing state before navigating. The session must already be
            // Conectado from an earlier check, or the import never leaves the current page. Every
            // failure returns an empty list rather than null.
            if (_webView?.CoreWebView2 == null)
                return new GroupImportResult(false, new List<ImportedGroup>(),
                    "Navegador não inicializado. Abra a janela do Facebook primeiro.");

            if (_appState.SessionState != FacebookSessionState.Conectado)
                return new GroupImportResult(false, new List<ImportedGroup>(),
                    "Faça login no Facebook primeiro.");

            try
            {
                // Navega para a página de grupos do usuário
                _webView.CoreWebView2.Navigate("https://www.facebook.com/groups/joins");
                await Task.Delay(4000, ct);

                // An explicit check after the fixed wait, so a redirect to a security screen is
                // caught before any scraping.
                await CheckSessionStateAsync();
                if (_appState.SessionState == FacebookSessionState.VerificacaoNecessaria)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Verificação de segurança detectada. Resolva manualmente.");

                // Scroll para carregar lazy-loaded items (3 scrolls de 2s)
                for (int i = 0; i < 3; i++)
                {
                    // Each scroll to the bottom lets lazily loaded group cards render. Three
                    // rounds of two seconds take six seconds and collect only as many groups as
                    // appear in that time.
                    await _webView.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight)");
                    await Task.Delay(2000, ct);
                }

                // Extrai dados dos grupos via DOM
                var groups = await ExtractGroupsFromDomAsync();

                // Null means the page gave nothing readable. It is kept apart from an empty list
                // so the user gets a retry message instead of a 'no groups' message.
                if (groups == null)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Não foi possível ler a página de grupos. Tente novamente.");

                if (groups.Count == 0)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Nenhum grupo encontrado. Pode ser que a página não carregou completamente " +
                        "ou o layout mudou.");

                return new GroupImportResult(true, groups, $"{groups.Count} grupo(s) encontrado(s).");
            }
            catch (OperationCanceledException)
            {
                return new GroupImportResult(false, new List<ImportedGroup>(), "Importação cancelada.");
            }
            catch (Exception ex)
            {
                return new GroupImportResult(false, new List<ImportedGroup>(), $"Erro: {ex.Message}");
            }
        }

        /// <summary>
        /// Busca grupos no Facebook Search por termo e tipo de grupo desejado.
        /// Navega para facebook.com/search/groups/?q=... e extrai o resultado do DOM.
        /// </summary>
        public async Task<GroupImportResult> SearchGroupsByTermAsync(
            string termo, string tipoKeyword = null, CancellationToken ct = default)
        {
            if (_webView?.CoreWebView2 == null)
                return new GroupImportResult(false, new List<ImportedGroup>(),
                    "Navegador não inicializado. Abra a janela do Facebook primeiro.");

            if (_appState.SessionState != FacebookSessionState.Conectado)
                return new GroupImportResult(false, new List<ImportedGroup>(),
                    "Faça login no Facebook primeiro.");

            // A blank or whitespace-only description is rejected before any navigation.
            if (string.IsNullOrWhiteSpace(termo))
                return new GroupImportResult(false, new List<ImportedGroup>(),
                    "Digite uma descrição para buscar (ex: vendas de carros em BH).");

            try
            {
                // Monta o termo final: descrição do usuário + tipo (se fornecido)
                var termoFinal = termo.Trim();
                // The type keyword is appended after a space. A term of ' carros BH ' with type
                // 'venda' gives 'carros BH venda', which EscapeDataString turns into
                // carros%20BH%20venda for the query string.
                if (!string.IsNullOrWhiteSpace(tipoKeyword))
                    termoFinal += " " + tipoKeyword.Trim();

                var encoded = Uri.EscapeDataString(termoFinal);
                _webView.CoreWebView2.Navigate(
                    "https://www.facebook.com/search/groups/?q=" + encoded);

                await Task.Delay(4500, ct);
                await CheckSessionStateAsync();

                if (_appState.SessionState == FacebookSessionState.VerificacaoNecessaria)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Verificação de segurança detectada. Resolva manualmente na janela do Facebook.");

                // Five scroll rounds here, about ten seconds, compared with three on the
                // joined-groups page. The session is checked again afterwards, so a security
                // screen reached during scrolling stops the search before scraping.
                for (int i = 0; i < 5; i++)
                {
                    await _webView.CoreWebView2.ExecuteScriptAsync("window.scrollTo(0, document.body.scrollHeight)");
                    await Task.Delay(2000, ct);
                }

                await CheckSessionStateAsync();
                if (_appState.SessionState == FacebookSessionState.VerificacaoNecessaria)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Verificação de segurança detectada durante a busca. Resolva manualmente.");

                var groups = await ExtractGroupsFromDomAsync();

                if (groups == null)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Não foi possível ler os resultados da busca. Tente novamente.");

                if (groups.Count == 0)
                    return new GroupImportResult(false, new List<ImportedGroup>(),
                        "Nenhum grupo encontrado para essa descrição. Tente outras palavras.");

                return new GroupImportResult(true, groups, $"{groups.Count} grupo(s) encontrado(s) para \"{termoFinal}\".");
            }
            catch (OperationCanceledException)
            {
                return new GroupImportResult(false, new List<ImportedGroup>(), "Busca cancelada.");
            }
            catch (Exception ex)
            {
                return new GroupImportResult(false, new List<ImportedGroup>(),
                    $"Erro na busca: {ex.Message}");
            }
        }

        /// <summary>
        /// Extrai dados de grupos do DOM com parsing direto dos cards.
        /// Encontra links /groups/ e sobe até o card de cada resultado.
        /// Extrai nome (limpo de prefixos de foto) e member count via regex.
        /// </summary>
        private async Task<List<ImportedGroup>> ExtractGroupsFromDomAsync()
        {
            // Returns null when no browser is attached or the script yields nothing readable, and
            // a list otherwise; both callers treat null and empty differently.
            if (_webView?.CoreWebView2 == null) return null;

            // For each link containing /groups/, the slug is the path segment after
            // facebook.com/groups/ up to /, ?, & or #, so .../groups/12345/?ref=x gives 12345.
            // Navigation slugs such as feed, joins or search are skipped, and repeats are dropped
            // through a Set, so each group appears once, in page order. The name comes from the
            // link's first suitable span, else its aria-label, else text up to five ancestors up,
            // with photo prefixes stripped. A name shorter than three characters or made only of
            // digits falls back to the slug.
            var script = "(function() {\n" +
@"    const groups = [];
    const seen = new Set();
    // Busca todos os links que apontam para grupos
    const links = document.querySelectorAll('a[href*=""/groups/""]');
    // Remove prefixos que o Facebook coloca em aria-labels de imagem
    // Ex.: ""Foto do perfil de X"", ""Profile photo of X"", ""Foto de X"" -> ""X""
    function limparNome(txt) {
        if (!txt) return '';
        var t = txt.trim();
        var prefixos = [
            /^foto do perfil de\s+/i,
            /^foto do perfil da\s+/i,
            /^foto do perfil do\s+/i,
            /^profile photo of\s+/i,
            /^foto de perfil de\s+/i,
            /^imagem do perfil de\s+/i,
            /^foto de\s+/i,
            /^photo of\s+/i
        ];
        for (var p = 0; p < prefixos.length; p++) {
            t = t.replace(prefixos[p], '');
        }
        return t.trim();
    }

    for (const link of links) {
        const href = link.href || '';
        const match = href.match(/facebook\.com\/groups\/([^/?&#]+)/);
        if (!match) continue;
        const groupSlug = match[1];
        // Ignora links genéricos
        const ignore = ['feed','discover','joins','create','notifications','events','reels','your_groups','browse','suggested','search'];
        if (ignore.includes(groupSlug)) continue;
        if (seen.has(groupSlug)) continue;
        seen.add(groupSlug);

        // Estratégia de busca de nome (múltiplas tentativas):
        let name = '';

        // 1. Texto direto dos spans do link (costuma ser o nome LIMPO do grupo).
        //    Prioridade sobre aria-label, que na busca vem da FOTO (""Foto do perfil de ..."").
        {
            const spans = link.querySelectorAll('span');
            for (const s of spans) {
                const t = (s.textContent || '').trim();
                if (t && t.length >= 3 && t.length < 100 && !/^\d+$/.test(t) &&
                    !/^foto\s/i.test(t) && !/^profile photo/i.test(t)) {
                    name = t;
                    break;
                }
            }
        }

        // 2. aria-label do link (limpando o prefixo de foto, se houver)
        if (!name || name.length < 3) {
            name = limparNome(link.getAttribute('aria-label') || '');
        }

        // 3. Sobe na árvore DOM e busca texto próximo
        if (!name || name.length < 3) {
            let el = link.parentElement;
            for (let i = 0; i < 5 && el; i++) {
                const spans = el.querySelectorAll('span, h3, h2, strong');
                for (const s of spans) {
                    const t = (s.textContent || '').trim();
                    if (t && t.length >= 3 && t.length < 100 && !/^\d+$/.test(t) &&
                        !t.includes('Participar') && !t.includes('Join') &&
                        !/^foto\s/i.test(t) && !/^profile photo/i.test(t)) {
                        name = t;
                        break;
                    }
                }
                if (name && name.length >= 3) break;
                el = el.parentElement;
            }
        }

        // Limpeza final de segurança (remove prefixo de foto que tenha escapado)
        name = limparNome(name);

        // 4. Fallback: usa o slug/ID
        if (!name || name.length < 3 || /^\d+$/.test(name))
            name = groupSlug;

        if (name.length > 100) name = name.substring(0, 100);

        // Sobe até um container que provavelmente engloba a linha inteira do resultado
        // (foto + nome + info de membros). O card de resultado costuma estar 6-9 níveis acima.
        let card = link;
        for (let c = 0; c < 8 && card.parentElement; c++) {
            card = card.parentElement;
            // Para de subir se o container já ficou muito grande (pegou vários resultados)
            if (card.querySelectorAll('a[href*=""/groups/""]').length > 2) {
                card = card.parentElement || card;
                break;
            }
        }

        // --- Número de membros ---
        // Procura texto tipo ""1,2 mil membros"", ""15.410 membros"", ""1.2K members"".
        let membros = '';
        if (card) {
            const cardText = card.innerText || card.textContent || '';
            // padrões PT e EN
            const rx = /([\d.,]+\s*(mil|k|m)?\s*(membros?|participantes?|members?))/i;
            const mm = cardText.match(rx);
            if (mm) membros = mm[1].replace(/\s+/g, ' ').trim();
        }

        const url = 'https://www.facebook.com/groups/' + groupSlug;
        groups.push({ nome: name, url: url, membros: membros });
    }
    return JSON.stringify(groups);
})()";

            // In the script, the member count comes from a card found by climbing up to eight
            // ancestors, stopping one level above the first container that holds more than two
            // group links. The first number followed by an optional mil, k or m and a member word
            // is kept as written, for example '15.410 membros' or '1,2 mil membros'.
            var reply = await _webView.CoreWebView2.ExecuteScriptAsync(script);
            // ExecuteScriptAsync replies "null" when the script produced no value, so that reply
            // and an empty reply both map to null.
            if (string.IsNullOrEmpty(reply) || reply == "null") return null;

            // The script returns JSON.stringify output, and WebView2 JSON-encodes that string a
            // second time. The first deserialize unwraps the outer string literal, turning
            // "[{\"nome\":\"A\"}]" into [{"nome":"A"}], and the second parses the array.
            var json = JsonSerializer.Deserialize<string>(reply);
            if (string.IsNullOrEmpty(json)) return null;

            // A JSON null array yields an empty list rather than null.
            return JsonSerializer.Deserialize<List<ImportedGroup>>(json)
                   ?? new List<ImportedGroup>();
        }

        // ============================================================
        // PUBLICAÇÃO DE STORIES
        // ============================================================

        private static string GetMimeType(string path)
        {
            // The extension is lowercased first, so FOTO.PNG maps to image/png. Any other or
            // missing extension, such as .bmp, is labelled image/jpeg.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                _ => "image/jpeg"
            };
        }

        /// <summary>
        /// Publica um story no perfil pessoal do usuário.
        /// Navega para facebook.com/stories/create/, tenta criar story de foto, injeta a imagem
        /// via DataTransfer e aciona o botão de compartilhar/publicar. Se algum passo falhar,
        /// informa o usuário para concluir manualmente na janela do Facebook.
        /// </summary>
        public async Task<PublishAttemptResult> PublishStoryAsync(string imagePath, CancellationToken ct)
        {
            // Unlike group posts, the story flow also sets the second flag when image injection
            // fails or the share button is missing, and a success carries no URL.
            if (_webView?.CoreWebView2 == null)
                return new PublishAttemptResult(false, false, null, "Navegador não inicializado.");

            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return new PublishAttemptResult(false, false, null, "Imagem do story não encontrada.");

            try
            {
                // 1. Navega para a página de criação de story
                _webView.CoreWebView2.Navigate("https://www.facebook.com/stories/create/");
                // Five seconds for the story-creation page, one second more than the group flow
                // waits, before the session check.
                await Task.Delay(5000, ct);

                // 2. Verifica sessão/checkpoint
                await CheckSessionStateAsync();
                // Same two session stops as the group flow, both setting the second flag.
                if (_appState.SessionState == FacebookSessionState.VerificacaoNecessaria)
                    return new PublishAttemptResult(false, true, null,
                        "Verificação de segurança detectada. Story pausado para intervenção manual.");
                if (_appState.SessionState != FacebookSessionState.Conectado)
                    return new PublishAttemptResult(false, true, null,
                        "Sessão não está ativa. Reconecte-se ao Facebook.");

                // 3. Tenta clicar na opção "Criar story com foto" ou similar
                await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    var walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
        var t = (walker.currentNode.textContent || '').trim().toLowerCase();
        if (t === 'criar story com foto' || t === 'create photo story' ||
            t === 'foto' || t === 'photo') {
            var el = walker.currentNode.parentElement;
            for (var i = 0; i < 5 && el; i++) {
                if (el.offsetWidth > 40) { el.click(); return 'clicked_photo_option'; }
                el = el.parentElement;
            }
        }
    }
    return 'no_photo_option';
})()");
                // The photo-option script clicks the first ancestor wider than 40 px of a text
                // node reading 'criar story com foto', 'create photo story', 'foto' or 'photo'.
                // Its reply is ignored, so the flow looks for a file input either way.
                await Task.Delay(1500, ct);

                // 4. Injeta a imagem via DataTransfer
                var imagemBytes = await File.ReadAllBytesAsync(imagePath, ct);
                // As in the group flow, the whole image travels inside the script string as
                // base64.
                var base64 = Convert.ToBase64String(imagemBytes);
                var mime = GetMimeType(imagePath);
                var filename = Path.GetFileName(imagePath);

                // Tenta injetar em qualquer input[type=file] disponível, com retries
                bool injected = false;
                // Up to six rounds. Each round first asks whether any file input exists, and waits
                // one second before retrying if none does; only then does it inject. An injection
                // reply without 'ok' also waits one second, so giving up takes at least about six
                // seconds.
                for (int tentativa = 0; tentativa < 6 && !injected; tentativa++)
                {
                    // The probe turns the boolean into a string with toString, and WebView2 quotes
                    // that string again, so the check looks for 'true' anywhere in the reply.
                    var haveInput = await _webView.CoreWebView2.ExecuteScriptAsync(@"(!!document.querySelector('input[type=""file""][accept*=""image""]') || !!document.querySelector('input[type=""file""]')).toString()");
                    if (haveInput?.Contains("true") != true)
                    {
                        await Task.Delay(1000, ct);
                        continue;
                    }

                    // Arguments are spliced inside single quotes. Base64 and the MIME value
                    // contain no single quotes, and the filename has them removed, so d'agua.jpg
                    // is passed as dagua.jpg. The input choice is simpler than in the group flow:
                    // an image-accepting file input, else any file input.
                    var injectJs = @"
                    (function(base64, mime, filename) {
                        try {
                            var input = document.querySelector('input[type=""file""][accept*=""image""]')
                                     || document.querySelector('input[type=""file""]');
                            if (!input) return 'sem_input';
                            var bin = atob(base64);
                            var bytes = new Uint8Array(bin.length);
                            for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
                            var file = new File([bytes], filename, { type: mime });
                            var dt = new DataTransfer();
                            dt.items.add(file);
                            input.files = dt.files;
                            input.dispatchEvent(new Event('change', { bubbles: true }));
                            input.dispatchEvent(new Event('input', { bubbles: true }));
                            return 'ok';
                        } catch (e) {
                            return 'erro:' + e.message;
                        }
                    })('" + base64 + "', '" + mime + "', '" + filename.Replace("'", "") + "')";

                    var injectResult = await _webView.CoreWebView2.ExecuteScriptAsync(injectJs);
                    if (injectResult?.Contains("ok") == true)
                    {
                        injected = true;
                        break;
                    }
                    await Task.Delay(1000, ct);
                }

                // Running out of rounds sets the second flag, the same as the later share-button
                // miss and the session stops.
                if (!injected)
                    return new PublishAttemptResult(false, true, null,
                        "Não foi possível injetar a imagem automaticamente no story. Tente novamente ou faça manualmente.");

                // Six seconds for the upload, then the session is checked again, so a security
                // screen raised during upload stops the story before the share click.
                await Task.Delay(6000, ct);

                // 5. Verifica se sessão ainda ok após upload
                await CheckSessionStateAsync();
                if (_appState.SessionState == FacebookSessionState.VerificacaoNecessaria)
                    return new PublishAttemptResult(false, true, null,
                        "Verificação de segurança durante o story. Pausado para intervenção manual.");

                // 6. Tenta clicar no botão de compartilhar / publicar
                // Múltiplos seletores com nomes comuns
                var shareResult = await _webView.CoreWebView2.ExecuteScriptAsync(@"(function() {
    var candidates = ['compartilhar no story', 'compartilhar no stories',
        'compartilhar', 'publicar', 'share to story', 'share to stories',
        'share', 'post', 'adicionar ao story', 'add to story'];
    // Procura botões/elementos clicáveis com esses textos
    var els = document.querySelectorAll('[role=""button""], button, a[role=""link""]');
    for (var el of els) {
        if (el.offsetParent === null) continue;
        var t = (el.textContent || '').trim().toLowerCase();
        for (var c of candidates) {
            if (t === c) { el.click(); return 'clicked:' + t; }
        }
    }
    // Segunda passada: contém (não exato)
    for (var el of els) {
        if (el.offsetParent === null) continue;
        var t = (el.textContent || '').trim().toLowerCase();
        if ((t.includes('compartilhar') || t.includes('publicar') ||
             t.includes('share') || t.includes('post')) && t.length < 30) {
            el.click(); return 'clicked_partial:' + t;
        }
    }
    return 'share_button_not_found';
})()");

                // The share script first tries exact matches from the candidate list on visible
                // buttons. It then accepts any visible button with text under 30 characters that
                // contains compartilhar, publicar, share or post. The wait runs before the reply
                // is read, so a click has time to take effect.
                await Task.Delay(4000, ct);

                // Only the 'share_button_not_found' reply contains not_found. Both click replies
                // fall through to success.
                if (shareResult?.Contains("not_found") == true)
                {
                    return new PublishAttemptResult(false, true, null,
                        "Imagem enviada, mas não encontrei o botão de publicar. Conclua manualmente na janela do Facebook.");
                }

                return new PublishAttemptResult(true, false, null, null);
            }
            catch (OperationCanceledException)
            {
                return new PublishAttemptResult(false, false, null, "Story cancelado.");
            }
            catch (Exception ex)
            {
                return new PublishAttemptResult(false, false, null, "Erro ao postar story: " + ex.Message);
            }
        }
    }
}
