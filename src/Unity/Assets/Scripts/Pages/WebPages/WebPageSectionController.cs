/*
 * Renders one web page section into a UI Toolkit subtree: a heading, a media preview, a note
 * diagram, a markdown body, a product card and a row of action buttons with tooltips. The
 * constructor looks up the named child elements once, records where the action row sits and then
 * assigns the section to ItemData; RenderData redraws every part from that data. Action clicks go
 * through OnClickedAction, which handles signup gating for PDF actions and then either calls
 * DownloadPdf or opens a URL. DownloadPdf posts to the API, saves the returned bytes and maps each
 * failure to a toast, an auth page or an analytics stage recorded through EmitPdf. The
 * _openingAction and _pdfDownloadPending flags stop a second click from starting overlapping work
 * while an earlier one is still awaiting.
 */
using BrewedInk.MarkdownSupport;
using Cysharp.Threading.Tasks;
using IZ.Client;
using IZ.Core.Auth;
using IZ.Core.Contexts;
using Lib.Behaviours;
using Lib.Networking;
using Lib.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Veldetro.Client;
using Veldetro.Core.Analytics;
using Veldetro.Core.Analytics.Events;
using Veldetro.Core.Auth;
using Veldetro.Core.Songs;
using Veldetro.Core.Songs.Diagrams;
using Veldetro.Core.Sitemap.Auths;
using Veldetro.Core.WebPages;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using IZ.Core.Utils;

namespace Pages.WebPages
{
    public class WebPageSectionController : TuneUiItemController<WebPageSection>
    {
        public WebPageContentController ContentController { get; private set; }

        private readonly Label _heading;
        private readonly VisualElement _body;
        public VisualElement Actions { get; }

        private readonly VisualElement _preview;
        private readonly Button _listen;
        private readonly Image _image;
        private readonly VisualElement _overlay;
        private readonly VisualElement _diagram;
        private readonly Label _diagramTitle;
        private readonly VisualElement _diagramNotes;
        private readonly Label _diagramCaption;
        private readonly VisualElement _actionParent;
        /// <summary>
        /// Position of the action row inside its original parent. Actions is public and can be
        /// moved elsewhere, so RenderActions puts it back at this index.
        /// </summary>
        private readonly int _actionIndex;
        private MarkdownVisualElement _markdown;
        /// <summary>
        /// These tooltips are parented on the content controller's root, not on this section's
        /// root, so this controller has to remove them itself on re-render and in Dispose.
        /// </summary>
        private readonly List<Label> _actionTooltips = new();
        /// <summary>
        /// Set for the whole of OnClickedAction, so repeated clicks are ignored until the first one
        /// finishes.
        /// </summary>
        private bool _openingAction;
        private bool _pdfDownloadPending;

        public WebPageSectionController(WebPageContentController contentController, VisualElement root, WebPageSection section)
            : base(contentController.Context, root)
        {
            ContentController = contentController;
            _heading = root.Q<Label>("heading");
            _body = root.Q<VisualElement>("body");
            Actions = root.Q<VisualElement>("actions");
            _actionParent = Actions.parent;
            _actionIndex = _actionParent.IndexOf(Actions);

            _image = root.Q<Image>("image");
            _overlay = root.Q<VisualElement>("overlay");
            _preview = root.Q<VisualElement>("preview");
            // The Listen button is built in code and placed inside the preview. Its click acts
            // only when the current section has a PlayId.
            _listen = new Button { text = "Listen" };
            _listen.AddToClassList("page-listen-action");
            _preview.Add(_listen);
            _listen.RegisterCallback<ClickEvent>(_ =>
            {
                if (ItemData?.PlayId is { } playId)
                    ContentController.WebPageController.Delegate.OnClickedListenable(playId);
            });
            _diagram = root.Q<VisualElement>("diagram");
            _diagramTitle = root.Q<Label>("diagramTitle");
            _diagramNotes = root.Q<VisualElement>("diagramNotes");
            _diagramCaption = root.Q<Label>("diagramCaption");
            _image.scaleMode = ScaleMode.ScaleAndCrop;
            _overlay.RegisterCallback<ClickEvent>(_ => OnClickedPreview());
            // Keeps the image's aspect ratio by setting height = width / (texture width / texture
            // height). For example, a 1280x720 texture at a resolved width of 640 gives a ratio of
            // about 1.78 and a height of 360. Nothing is changed until a texture is loaded.
            _image.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                if (_image.image == null)
                    return;
                var ratio = (float)_image.image.width / _image.image.height;
                _image.style.height = _image.resolvedStyle.width / ratio;
            });

            ItemData = section;
        }

        /// <summary>
        /// A PlayId takes precedence over a WatchId. If the section has neither, the click only
        /// logs a warning.
        /// </summary>
        private void OnClickedPreview()
        {
            if (ItemData?.PlayId != null)
            {
                ContentController.WebPageController.Delegate.OnClickedPlayable(ItemData.PlayId);
                return;
            }
            if (ItemData?.WatchId is { } watchId)
            {
                Application.OpenURL(WebPageSection.YouTubeWatchUrl(watchId));
                return;
            }
            ZContexts.Warning(Log, "[WEB-PAGE] clicked unknown preview", ItemData?.Id);
        }

        /// <summary>
        /// The note chips are cleared first, so re-rendering does not pile them up. A null diagram,
        /// or one with no notes, hides the whole block.
        /// </summary>
        private void RenderDiagram(Diagram diagram)
        {
            _diagramNotes.Clear();
            if (diagram == null || diagram.Notes.Count <= 0)
            {
                _diagram.SetDisplayVisible(false);
                return;
            }
            _diagram.SetDisplayVisible(true);
            _diagramTitle.text = diagram.Title;
            // The title is hidden when it is blank or matches the section heading, so the same
            // text is not shown twice.
            _diagramTitle.SetDisplayVisible(!string.IsNullOrWhiteSpace(diagram.Title) && diagram.Title != ItemData?.Heading);
            foreach (var note in diagram.Notes)
            {
                // Each note becomes one label showing its pitch, with inline spacing, rounded
                // corners and a translucent background.
                var chip = new Label(note.Pitch.ToString());
                chip.AddToClassList("note-chip");
                chip.style.marginRight = 6;
                chip.style.marginBottom = 6;
                chip.style.paddingLeft = 8;
                chip.style.paddingRight = 8;
                chip.style.paddingTop = 4;
                chip.style.paddingBottom = 4;
                chip.style.borderTopLeftRadius = chip.style.borderTopRightRadius = 6;
                chip.style.borderBottomLeftRadius = chip.style.borderBottomRightRadius = 6;
                chip.style.backgroundColor = new Color(0.36f, 0.24f, 0.96f, 0.15f);
                _diagramNotes.Add(chip);
            }
            _diagramCaption.text = diagram.Caption ?? "";
            _diagramCaption.SetDisplayVisible(!string.IsNullOrWhiteSpace(diagram.Caption));
        }

        /// <summary>
        /// The element is detached before IndexOf(_body) is read. If it already sat earlier in the
        /// same parent, this keeps the index from being off by one. The method does nothing while
        /// the body has no parent.
        /// </summary>
        public void PlaceBeforeBody(VisualElement element)
        {
            var parent = _body.parent;
            if (parent == null)
                return;
            element.RemoveFromHierarchy();
            parent.Insert(parent.IndexOf(_body), element);
        }

        /// <summary>
        /// Same as PlaceBeforeBody, but it inserts at the slot just after the body.
        /// </summary>
        public void PlaceAfterBody(VisualElement element)
        {
            var parent = _body.parent;
            if (parent == null)
                return;
            element.RemoveFromHierarchy();
            parent.Insert(parent.IndexOf(_body) + 1, element);
        }

        /// <summary>
        /// Replaces the whole body content with a fresh markdown element built by the page
        /// controller.
        /// </summary>
        private void RenderBodyMarkdown(string markdown)
        {
            _body.Clear();
            _markdown = ContentController.WebPageController.CreateMarkdown(markdown);
            _body.Add(_markdown);
            _body.SetDisplayVisible(true);
        }

        public override void RenderData()
        {
            base.RenderData();

            // The root element is named after the slug, or "section" when the slug is blank.
            Root.name = string.IsNullOrWhiteSpace(ItemData?.Slug) ? "section" : ItemData.Slug;

            if (ItemData?.Heading != null)
            {
                _heading.text = ItemData.Heading;
                // The heading is shown only when Order is greater than 0, so a section with Order
                // 0 keeps its heading hidden even when one is set.
                _heading.SetDisplayVisible(ItemData.Order > 0);
            }
            else
            {
                _heading.SetDisplayVisible(false);
            }
            Root.EnableInClassList("page-faq", ItemData != null && ItemData.IsFaq());

            // This branch takes a launch card first, then a watch preview, and otherwise hides the
            // preview. ShowsLaunchCard decides the first case from HasHeroVideo.
            if (ItemData != null && ItemData.ShowsLaunchCard(ContentController.HasHeroVideo, false))
            {
                _preview.SetDisplayVisible(true);
                // The image loads without being awaited. It uses the absolute preview URL, or the
                // preview file URL when that is null.
                SetCachedImage(_image, ItemData.PreviewImageAbsoluteUrl() ?? ItemData.PreviewImageFile.Url).Forget();
                // The clickable overlay appears only when there is something to play.
                _overlay.SetDisplayVisible(ItemData.PlayId != null);
                _listen.SetDisplayVisible(ItemData.GetListenPath() != null);
            }
            else if (ItemData?.WatchId is { } watchId)
            {
                _preview.SetDisplayVisible(true);
                _overlay.SetDisplayVisible(true);
                if (ItemData.GetPosterUrl() is { } poster)
                    SetCachedImage(_image, poster).Forget();
            }
            else
            {
                _preview.SetDisplayVisible(false);
            }

            RenderDiagram(ItemData?.Diagram);
            RenderActions();

            if (ItemData?.Body is { } body)
                RenderBodyMarkdown(body);
            else
                _body.SetDisplayVisible(false);

            // The product card is rebuilt from scratch on each render. A page-level affiliate
            // disclosure, when present, is added above the product name.
            var productContainer = Root.Q<VisualElement>("product");
            productContainer.Clear();
            var product = ItemData?.GetProductCard(true);
            productContainer.SetDisplayVisible(product != null);
            if (product != null)
            {
                if (ContentController.WebPageController.ItemData?.GetAffiliateDisclosure(true) is { } disclosure)
                {
                    productContainer.Add(new Label(disclosure));
                }
                var productName = new Label(product.Name);
                productName.AddToClassList("wrap-label");
                productName.style.unityFontStyleAndWeight = FontStyle.Bold;
                productContainer.Add(productName);
                // Reads ItemData when clicked, records the affiliate click with the product and
                // page ids, and then opens the product URL.
                productContainer.Add(new Button(() =>
                {
                    TuneAnalytics.Emit("affiliate_click", new AffiliateClickParams
                    {
                        ContentId = product.ProductId,
                        EntryPath = ItemData!.PageId,
                    });
                    Application.OpenURL(product.Url);
                })
                {
                    text = product.LinkText,
                });
            }
        }

        /// <summary>
        /// Puts the action row back in place if it was moved, then drops the old callbacks,
        /// tooltips and buttons before rebuilding. Without section data the list is empty. Without
        /// a PdfOffer every ordered action is shown; otherwise the offer filters the displayed
        /// actions.
        /// </summary>
        private void RenderActions()
        {
            if (Actions.parent != _actionParent)
                _actionParent.Insert(_actionIndex, Actions);
            ClearButtonCallbacks();
            foreach (var tooltip in _actionTooltips)
                tooltip.RemoveFromHierarchy();
            _actionTooltips.Clear();
            Actions.Clear();
            var offer = ContentController.WebPageController.PdfOffer;
            var actions = ItemData == null
                ? new List<WebPageAction>()
                : offer == null ? ItemData.GetOrderedActions() : ItemData.GetDisplayedActions(offer);
            Actions.SetDisplayVisible(actions.Count > 0);
            for (var index = 0; index < actions.Count; index++)
            {
                var action = actions[index];
                var btn = new Button { text = "" };
                btn.AddToClassList("btnGroup");
                btn.AddToClassList("section-action");
                // Grouping classes are added only when there are two or more buttons. With three
                // actions, for example, the classes are first, middle and last; a single button
                // gets none.
                if (actions.Count > 1)
                    btn.AddToClassList(index == 0 ? "first" : index == actions.Count - 1 ? "last" : "middle");

                var iconClass = GetActionIconClass(action.ActionType);
                if (iconClass != null)
                {
                    var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                    icon.AddToClassList("section-action-icon");
                    icon.AddToClassList(iconClass);
                    btn.Add(icon);
                }

                // Picking is ignored on the icon and title, so the pointer hits the button itself.
                var title = new Label(action.Title.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("section-action-title");
                btn.Add(title);
                // action and btn are declared fresh in each loop pass, so every callback gets its
                // own pair.
                AddButtonCallback(btn, () => OnClickedAction(action, btn).Forget());
                Actions.Add(btn);
                AddActionTooltip(btn, action.GetTooltipText());
            }
        }

        /// <summary>
        /// Creates a hidden tooltip label under the content root and shows it while the button is
        /// hovered or focused. The two flags are captured by the closures, so hover and focus are
        /// tracked separately and the tooltip hides only when both are off.
        /// </summary>
        private void AddActionTooltip(Button button, string text)
        {
            var tooltip = new Label(text)
            {
                name = "actionTooltip",
                pickingMode = PickingMode.Ignore,
            };
            tooltip.AddToClassList("page-action-tooltip");
            tooltip.style.display = DisplayStyle.None;
            ContentController.Root.Add(tooltip);
            _actionTooltips.Add(tooltip);

            var hovered = false;
            var focused = false;
            void Position()
            {
                tooltip.style.display = hovered || focused ? DisplayStyle.Flex : DisplayStyle.None;
                if (!hovered && !focused)
                    return;

                var parent = ContentController.Root.worldBound;
                var bounds = button.worldBound;
                tooltip.style.maxWidth = Mathf.Min(420, parent.width);
                // The tooltip lines up with the button's left edge, clamped so a 420-wide tooltip
                // stays inside the root. For example, with a root width of 1000 and a button
                // offset of 800, the result is min(800, 580) = 580. With a root width of 300, it
                // is max(0, -120) = 0.
                tooltip.style.left = Mathf.Max(0, Mathf.Min(bounds.x - parent.x, parent.width - 420));
                // Places the tooltip 8 pixels below the button's bottom edge, in root-relative
                // coordinates.
                tooltip.style.top = bounds.yMax - parent.y + 8;
                tooltip.BringToFront();
            }
            button.RegisterCallback<PointerEnterEvent>(evt =>
            {
                // Touch pointers do not count as hovering, so a tap does not open the tooltip
                // through hover.
                hovered = evt.pointerType != UnityEngine.UIElements.PointerType.touch;
                Position();
            });
            button.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                hovered = false;
                Position();
            });
            button.RegisterCallback<FocusInEvent>(_ =>
            {
                focused = true;
                Position();
            });
            button.RegisterCallback<FocusOutEvent>(_ =>
            {
                focused = false;
                Position();
            });
        }

        /// <summary>
        /// Tooltips live outside this section's root, so they are removed here before the base
        /// cleanup.
        /// </summary>
        public override void Dispose()
        {
            foreach (var tooltip in _actionTooltips)
                tooltip.RemoveFromHierarchy();
            _actionTooltips.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Both PDF action types share one icon. Any other type returns null and gets no icon.
        /// </summary>
        private static string GetActionIconClass(WebPageActionType type) => type switch
        {
            WebPageActionType.DownloadSheetMusicPdf => "section-action-pdf",
            WebPageActionType.DownloadReferencePdf => "section-action-pdf",
            WebPageActionType.DownloadMidi => "section-action-midi",
            _ => null
        };

        public void RefreshActions() => RenderActions();

        /// <summary>
        /// The button stays disabled for the whole flow. PDF actions go either to the signup popup
        /// or to DownloadPdf; every other action opens a URL.
        /// </summary>
        private async UniTask OnClickedAction(WebPageAction action, Button opener)
        {
            if (_openingAction)
                return;
            _openingAction = true;
            opener.SetEnabled(false);
            try
            {
                var pdf = PdfOffer.IsPdf(action.ActionType);
                var offer = PdfOffer.From(action, ItemData?.Id ?? "");
                // A completed download receipt lets a repeat download reuse its flow id and
                // attempt number.
                var receipt = pdf ? await Tune.CompletedDownloadReceipt(PageId(), action.Id) : null;
                // Without a receipt flow id, EmitPdf records the "offer_opened" stage and returns
                // a new flow id.
                var flowId = pdf ? receipt?.FlowId ?? EmitPdf(action) : null;
                // When the offer requires download signup, the offer is opened and the popup is
                // awaited until it closes. The PDF is not downloaded on this path.
                if (pdf && await Tune.UsesDownloadSignupAsync(offer))
                {
                    Tune.OpenDownloadOffer(PageId(), offer, flowId);
                    var signup = new Pages.Auth.DownloadSignupPopup(Context);
                    await Tune.AppFlow.Popups.ShowPopup("Request PDF", signup, onClosed: signup.Dispose)
                              .WaitForClose();
                    return;
                }
                if (pdf)
                {
                    await DownloadPdf(action, flowId, receipt?.Attempt ?? 1);
                    return;
                }
                // Zero-cost actions open their own URL. Any other cost opens the app's return path
                // for this page and section, or the app root when there is none.
                var usesReturnedDownload = !pdf && action.CoinCost == 0;
                // A URL that starts with "http" or contains "://" is used as it is. A relative URL
                // such as "files/a.mid" becomes App.Url + "/files/a.mid".
                var actionUrl = !usesReturnedDownload
                    ? Context.App.Url.TrimEnd('/') + (PdfOffer.ReturnPath(PageId(), ItemData?.Id) ?? "/")
                    : action.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || action.Url.Contains("://", StringComparison.Ordinal)
                    ? action.Url
                    : Context.App.Url + "/" + action.Url.TrimStart('/');
                ZContexts.Information(Log, "[WEB-PAGE] action {title} → {url}", action.Title, actionUrl);
                var pageId = PageId();
                // The accepted and handoff events bracket the URL opening, and are recorded only
                // when a page id is known.
                if (usesReturnedDownload && pageId.Length > 0)
                    TuneAnalytics.Current?.CtaDownloadAccepted(pageId, "/" + pageId);
                Application.OpenURL(actionUrl);
                if (usesReturnedDownload && pageId.Length > 0)
                    TuneAnalytics.Current?.CtaDownloadHandoff(pageId, true);
            }
            finally
            {
                // Runs after early returns and exceptions too, so the button is always enabled
                // again and refocused.
                _openingAction = false;
                opener.SetEnabled(true);
                opener.Focus();
            }
        }

        /// <summary>
        /// The checks run in order: a download already pending, login, email verification, then
        /// platform support. Only after all of them does the request start.
        /// </summary>
        private async UniTask DownloadPdf(WebPageAction action, string flowId, int attempt)
        {
            if (_pdfDownloadPending)
                return;
            // When RequireLogin returns false, only the "signup_started" stage is recorded here.
            if (!Tune.AppFlow.RequireLogin())
            {
                EmitPdf(action, "signup_started", flowId, attempt);
                return;
            }
            // A user who is not signed in counts as a Visitor when checking whether this coin cost
            // needs a verified email.
            if (PdfOffer.RequiresVerifiedEmail(Tune.Me.CurrentUser?.Role ?? ZUserRole.Visitor, action.CoinCost))
            {
                RequestPdfEmailVerification();
                return;
            }
            if (!FileDownload.CanSaveBytes)
            {
                EmitPdf(action, "download_failed", flowId, attempt);
                Tune.AppFlow.Toasts.ShowError("PDF download", "PDF saving is not supported on this platform.");
                return;
            }
            _pdfDownloadPending = true;
            try
            {
                // An unparsable route throws into the catch below, so the user sees the generic
                // save-failed toast.
                if (!PdfPurchaseRoute.TryParse(action.Url, out var pageId, out var fileId))
                    throw new InvalidOperationException("The PDF has no supported download route.");
                var path = PdfPurchaseRoute.RequestPathFor(action.Url)
                           ?? throw new InvalidOperationException("The PDF has no supported download route.");
                // The request is disposed when this scope ends, including after failures.
                using var request = new UnityWebRequest(Context.App.ApiUrl.TrimEnd('/') + path, "POST");
                request.downloadHandler = new DownloadHandlerBuffer();
                // The context's standard headers are sent first, then the page, action, surface
                // and flow headers that tie the request to this download attempt.
                foreach (var header in ZQueries.GetHeaders(Context))
                    request.SetRequestHeader(header.Key, header.Value);
                if (Lib.TuneUnity.Singleton.TestInstallUserAgent is { } userAgent)
                    request.SetRequestHeader("User-Agent", userAgent);
                request.SetRequestHeader("X-Calrotec-Page", PageId());
                request.SetRequestHeader("X-Calrotec-Action", action.Id);
                request.SetRequestHeader("X-Calrotec-Surface", "app");
                request.SetRequestHeader("X-Calrotec-Flow", flowId);
                EmitPdf(action, "download_started", flowId, attempt);
                // A non-null result from SendAsync is handled as a failed transfer.
                if (await UnityTransfer.SendAsync(request, TuneTransport.Policy, Log, "PDF download") is not null)
                {
                    EmitPdf(action, "download_failed", flowId, attempt);
                    // A 403 is first checked for an email-verification refusal, then for a coin
                    // refusal. Only if neither matches does it fall through to the generic
                    // messages.
                    if (request.responseCode == 403 && PdfOffer.IsEmailVerificationRefusal(Context, request.downloadHandler.text))
                    {
                        RequestPdfEmailVerification();
                        return;
                    }
                    if (request.responseCode == 403 && PdfOffer.IsInsufficientCoinsRefusal(Context, request.downloadHandler.text))
                    {
                        Tune.AppFlow.Toasts.ShowError("PDF download", PdfOffer.InsufficientCoinsMessage(action.CoinCost));
                        return;
                    }
                    var message = request.responseCode is 401 or 403
                        ? "Sign in to download this PDF."
                        : "That PDF could not be downloaded. Please try again.";
                    Tune.AppFlow.Toasts.ShowError("PDF download", message);
                    // For 401 or 403, the return link to this section is saved before opening the
                    // login page, so the user can come back after signing in.
                    if (request.responseCode is 401 or 403)
                    {
                        Tune.Preferences.AfterLoginReturnTo = Veldetro.Core.Sitemap.TuneDeepLink.FromPath(
                            Context, PdfOffer.ReturnPath(PageId(), ItemData?.Id));
                        Tune.Navigator.OpenPage<AuthPage, LoginAuthPage>();
                    }
                    return;
                }
                var bytes = request.downloadHandler.data;
                // The action's FileId is preferred over the one parsed from the route. ".pdf" is
                // appended unless the name already ends with it in any case, so "score" becomes
                // "score.pdf" and "Score.PDF" stays as it is.
                var name = PdfPurchaseRoute.SafeFileName(action.FileId ?? fileId);
                if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    name += ".pdf";
                if (!FileDownload.SaveBytes(name, bytes, "application/pdf"))
                {
                    EmitPdf(action, "download_failed", flowId, attempt);
                    Tune.AppFlow.Toasts.ShowError("PDF download", "The PDF was not saved. Press Download PDF to try again.");
                }
            }
            catch (Exception ex)
            {
                EmitPdf(action, "download_failed", flowId, attempt);
                ZContexts.Warning(Log, ex, "[PDF] download failed for {page} {action}", PageId(), action.Id);
                Tune.AppFlow.Toasts.ShowError("PDF download", "That PDF could not be saved. Please try again.");
            }
            finally
            {
                // Cleared on every exit, so a later click can start another download.
                _pdfDownloadPending = false;
            }
        }

        /// <summary>
        /// Saves a deep link back to this section, then sends the user to the email confirmation
        /// page with an explanatory toast.
        /// </summary>
        private void RequestPdfEmailVerification()
        {
            var resume = PdfOffer.ReturnPath(PageId(), ItemData?.Id);
            Tune.Preferences.AfterLoginReturnTo = Veldetro.Core.Sitemap.TuneDeepLink.FromPath(Context, resume);
            Tune.AppFlow.Toasts.ShowError("Confirm your email", "Confirm your email to download this PDF.");
            Tune.Navigator.OpenPage<AuthPage, ConfirmEmailAuthPage>();
        }

        /// <summary>
        /// An explicit PageId wins. Otherwise the part of the section id before '#' is used:
        /// "abc#intro" gives "abc". An id without '#', or one starting with it, is returned whole.
        /// </summary>
        private string PageId()
        {
            if (!string.IsNullOrEmpty(ItemData?.PageId))
                return ItemData.PageId;
            var id = ItemData?.Id ?? "";
            var separator = id.IndexOf('#');
            return separator > 0 ? id[..separator] : id;
        }

        /// <summary>
        /// Builds the analytics payload and generates a flow id when none is given. The flow id is
        /// returned whether or not the event is emitted, so callers always get one to carry through
        /// later stages.
        /// </summary>
        private string EmitPdf(WebPageAction action, string stage = "offer_opened", string flowId = null, int attempt = 1)
        {
            var analytics = new PdfSignupParams
            {
                Stage = stage,
                ActionId = action.Id,
                DesignId = action.DesignId,
                PageId = PageId(),
                Surface = "app",
                Entitlement = PdfSignupParams.EntitlementFor(action.CoinCost),
                Attempt = attempt,
                FlowId = flowId ?? PdfSignupParams.NewFlowId(),
            };
            if (analytics.Secret() == null)
                TuneAnalytics.Emit("pdf_signup", analytics);
            return analytics.FlowId;
        }
    }
}
