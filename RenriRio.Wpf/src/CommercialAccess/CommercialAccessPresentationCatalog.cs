/*
 * Builds the English or Arabic content for each commercial access screen: titles, highlight rows,
 * detail rows, prices, status flags and up to four buttons, each with an action kind and a tone.
 * InitialScreenFor runs first and decides which screen to show. While a checkout is pending, it
 * sends most requests to the pending-verification screen. Create then maps the chosen screen to a
 * CommercialAccessPresentation. It builds the fixed screens inline and hands the screens whose
 * content depends most on the context to private builders. Nothing is kept between calls, so all
 * state comes from the CommercialAccessContext and AppLanguage passed in.
 */
using System.Globalization;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf.CommercialAccess;

/// <summary>Concrete UI definition for each approved Pro/Trial access screen.</summary>
public static class CommercialAccessPresentationCatalog
{
    /// <summary>
    /// Picks the screen to open for a requested screen. While context.HasPendingCheckout is true,
    /// the request is replaced by PendingVerification, so the user checks the existing purchase
    /// before starting another. There are three exceptions. The first is FreePreviewCompleted when
    /// no trial runs remain. The second is ProcessingBalance when the trial count is 0 to 4. The
    /// third is ManageSubscription. With no pending checkout, the requested screen is always
    /// returned unchanged.
    /// </summary>
    public static CommercialAccessScreen InitialScreenFor(CommercialAccessScreen requestedScreen, CommercialAccessContext context)
    {
        // A null context throws here, before any of its properties are read by the checks below.
        ArgumentNullException.ThrowIfNull(context);
        // TrialRunsRemaining is compared with 0, so a null count never counts as exhausted. For
        // example, a pending checkout, a FreePreviewCompleted request and a null trial count still
        // lead to PendingVerification.
        var freeBalanceExhausted = requestedScreen == CommercialAccessScreen.FreePreviewCompleted &&
                                   context.TrialRunsRemaining == 0;
        // The range pattern does not match null, so this flag only applies to users with a trial
        // count. A subscriber asking for ProcessingBalance with a null trial count and a pending
        // checkout is sent to PendingVerification. A trial user with 3 runs left keeps the
        // ProcessingBalance screen.
        var subscriptionBalanceExhausted = requestedScreen == CommercialAccessScreen.ProcessingBalance &&
                                           context.TrialRunsRemaining is >= 0 and <= 4;
        // All four conditions must hold for the redirect. For example, HasPendingCheckout true
        // with a ChooseAccess request gives PendingVerification. The same flag with a
        // ManageSubscription request gives ManageSubscription, so billing stays reachable during a
        // pending checkout.
        return context.HasPendingCheckout &&
               !freeBalanceExhausted &&
               !subscriptionBalanceExhausted &&
               requestedScreen != CommercialAccessScreen.ManageSubscription
            ? CommercialAccessScreen.PendingVerification
            : requestedScreen;
    }

    /// <summary>
    /// Builds the full presentation for one screen in the given language. The screen should
    /// normally come from InitialScreenFor. Each case fills only the properties its screen uses, so
    /// any property a case leaves out keeps its default. Action kinds on the buttons tell the
    /// caller what to do next, for example StartProPurchase, Back or ViewProjects. The caller must
    /// handle every action kind used here. A screen value with no matching case throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static CommercialAccessPresentation Create(
        CommercialAccessScreen screen,
        AppLanguage language,
        CommercialAccessContext context)
    {
        // This runs before the first use of context, so a null context fails with
        // ArgumentNullException rather than a NullReferenceException partway through.
        ArgumentNullException.ThrowIfNull(context);
        // The value is clamped to 0 to 100 before it reaches ProcessingBalance and
        // ManageSubscription. In both builders it is shown directly as a percentage. For example,
        // 130 becomes 100 and -5 becomes 0, so the usage bar and the "% remaining" text stay in
        // range.
        var usedPercent = Math.Clamp(context.ProcessingRemainingPercent, 0, 100);
        // Local helper that returns the English or Arabic text for this call's language. Every
        // label below goes through it, so adding a string means supplying both languages.
        string T(string english, string arabic) => CommercialAccessLanguage.Pick(language, english, arabic);
        // Button builder. The label is localized first, and the tone defaults to Primary unless a
        // case passes Secondary, Link or Destructive.
        CommercialAccessButton Button(string english, string arabic, CommercialAccessActionKind action,
            CommercialButtonTone tone = CommercialButtonTone.Primary) => new(T(english, arabic), action, tone);
        // Highlight rows default to the Standard tone. The cases pass Locked, Success or Warning
        // to mark features that are blocked or granted.
        CommercialAccessHighlight Highlight(string english, string arabic, CommercialHighlightTone tone = CommercialHighlightTone.Standard) =>
            new(T(english, arabic), tone);
        // A detail row has a localized label, but its value is used exactly as passed. Callers
        // localize values themselves with T where needed. The plan name and the payment method are
        // used as they come.
        CommercialAccessDetail Detail(string englishLabel, string arabicLabel, string value,
            CommercialHighlightTone tone = CommercialHighlightTone.Standard) =>
            new(T(englishLabel, arabicLabel), value, tone);
        // Payment-method text for the detail rows on ReviewProPayment and AddTenMoreRuns. A null,
        // empty or whitespace MaskedPaymentMethod falls back to a generic localized line.
        // Otherwise the masked value from the context is shown as it is, without translation.
        var provider = string.IsNullOrWhiteSpace(context.MaskedPaymentMethod)
            ? T("Secured by payment provider", "مؤمّن بواسطة مزود الدفع")
            : context.MaskedPaymentMethod!;
        // The same localized launch badge is the OfferLabel on ChooseAccess, ProProviderHandoff,
        // ReviewProPayment and FeatureLockedProRequired. Those screens also show ReferencePrice
        // next to LaunchMonthlyPrice. ProActivated shows only the current price.
        var launchBadge = T("EXCLUSIVE LAUNCH OFFER", "عرض الإطلاق الحصري");

        // Each screen sets its own flags: IsSuccess for activation and cancellation results,
        // IsWarning for exhausted balances and the cancel confirmation, and IsProviderHandoff for
        // the checkout hand-off. The two trial-start screens use different actions: ChooseAccess
        // sends StartFreePreview and the trial detail screens send ConfirmFreePreview.
        // TertiaryAction is null unless its condition holds. Sign In shows only when the user is
        // signed out, and the export of the last authorized result shows only when HasEarnedOutput
        // is true. On ProcessingBalanceUsed, the primary label is built once and passed as both
        // language arguments, so it already carries the top-up price.
        return screen switch
        {
            CommercialAccessScreen.DemoViewOnly => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE7F4",
                Title = T("Explore the demo", "استكشف النسخة التجريبية"),
                Subtitle = T("View a sample project and browse the interface.", "اعرض مشروعًا نموذجيًا وتصفّح واجهة البرنامج."),
                Highlights = new[]
                {
                    Highlight("Read-only sample access", "وصول للقراءة فقط إلى مشروع نموذجي"),
                    Highlight("No user BOQ imports or new processing", "لا استيراد لمقايسات المستخدم ولا معالجة جديدة", CommercialHighlightTone.Locked),
                    Highlight("No exports or Quantity Survey generation", "لا تصدير ولا إنشاء حصر كميات", CommercialHighlightTone.Locked),
                    Highlight("Quick DropBox, RFQ, Company Template and MEP Tools are locked", "Quick DropBox ومركز طلبات الأسعار وقالب الشركة وأدوات MEP مقفلة", CommercialHighlightTone.Locked)
                },
                Information = T("Demo is view-only and never consumes or creates production work.", "النسخة التجريبية للعرض فقط ولا تنشئ أعمالًا إنتاجية أو تستهلكها."),
                PrimaryAction = Button("View Demo", "عرض النسخة التجريبية", CommercialAccessActionKind.ViewDemo),
                SecondaryAction = Button("Sign In", "تسجيل الدخول", CommercialAccessActionKind.SignIn, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.ChooseAccess => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE945",
                Title = T("Start your free trial", "ابدأ تجربتك المجانية"),
                Subtitle = T("Try MEP RalviNo before subscribing.", "جرّب MEP RalviNo قبل الاشتراك."),
                OfferLabel = launchBadge,
                ReferencePrice = context.ReferenceMonthlyPrice,
                CurrentPrice = context.LaunchMonthlyPrice,
                PriceSuffix = T("/ month", "/ شهريًا"),
                Highlights = new[]
                {
                    Highlight("4 shared trial runs", "4 عمليات تجريبية مشتركة"),
                    Highlight("Quick Drop is locked during the free trial", "يبقى Quick Drop مقفلاً أثناء التجربة المجانية", CommercialHighlightTone.Locked),
                    Highlight("All ordinary tools share your trial allowance", "تشترك جميع الأدوات العادية في رصيد التجربة")
                },
                Information = T("No credit card required for the free trial.", "لا تحتاج إلى بطاقة ائتمان للتجربة المجانية."),
                PrimaryAction = Button("Start Free Trial — 4 Runs", "ابدأ التجربة المجانية — 4 عمليات", CommercialAccessActionKind.StartFreePreview),
                SecondaryAction = Button("Subscribe Now", "اشترك الآن", CommercialAccessActionKind.StartProPurchase, CommercialButtonTone.Secondary),
                TertiaryAction = context.IsSignedIn ? null : Button("Sign In", "تسجيل الدخول", CommercialAccessActionKind.SignIn, CommercialButtonTone.Link)
            },

            CommercialAccessScreen.FreePreviewDetails or
            CommercialAccessScreen.PreviewProviderHandoff or
            CommercialAccessScreen.ReviewFreePreview => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE8A5",
                Title = T("Free Trial — 4 Runs", "تجربة مجانية — 4 عمليات"),
                Subtitle = T("Explore the complete workflow before subscribing.", "استكشف سير العمل الكامل قبل الاشتراك."),
                StatusBadge = T("NO CARD REQUIRED", "دون بطاقة ائتمان"),
                Highlights = new[]
                {
                    Highlight("4 shared successful workflow runs", "4 عمليات ناجحة مشتركة لسير العمل"),
                    Highlight("Import → Breakdown → Quantity Survey → Export", "استيراد ← تحليل ← حصر كميات ← تصدير"),
                    Highlight("RFQ, Company Template and MEP Tools included", "تشمل طلبات الأسعار وقالب الشركة وأدوات MEP"),
                    Highlight("Failed or cancelled work never consumes an allowance", "العمل الفاشل أو الملغى لا يستهلك الرصيد"),
                    Highlight("Quick Drop is locked during the free trial", "يبقى Quick Drop مقفلاً أثناء التجربة المجانية", CommercialHighlightTone.Locked)
                },
                Information = T(
                    "A verified eligible account is required. No card, purchase, activation code or automatic subscription.",
                    "يلزم حساب موثّق ومؤهل. دون بطاقة أو شراء أو رمز تفعيل أو اشتراك تلقائي."),
                PrimaryAction = Button("Start Free Trial — 4 Runs", "ابدأ التجربة المجانية — 4 عمليات", CommercialAccessActionKind.ConfirmFreePreview),
                SecondaryAction = Button("Back", "رجوع", CommercialAccessActionKind.Back, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.FreePreviewActivated => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE73E", // Success
                Title = T("Your free trial is active!", "تم تفعيل تجربتك المجانية!"),
                Subtitle = T("Your four shared runs are ready.", "عملياتك الأربع المشتركة جاهزة."),
                IsSuccess = true,
                Highlights = new[]
                {
                    Highlight("All normal tools available while trial balance remains", "جميع الأدوات العادية متاحة أثناء توفر رصيد التجربة", CommercialHighlightTone.Success),
                    Highlight("No card or automatic subscription", "دون بطاقة أو اشتراك تلقائي", CommercialHighlightTone.Success),
                    Highlight("Quick Drop is locked during the free trial", "يبقى Quick Drop مقفلاً أثناء التجربة المجانية", CommercialHighlightTone.Locked)
                },
                PrimaryAction = Button("Go to Home", "الانتقال إلى الرئيسية", CommercialAccessActionKind.OpenHome),
                SecondaryAction = Button("View Trial Details", "عرض تفاصيل التجربة", CommercialAccessActionKind.ViewPreviewDetails, CommercialButtonTone.Link)
            },
            CommercialAccessScreen.ProProviderHandoff => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE7BF",
                Title = T("Unlock MEP RalviNo Pro", "فعّل MEP RalviNo Pro"),
                Subtitle = T("Continue to the approved provider’s secure checkout.", "تابع إلى صفحة الدفع الآمنة لمزود الدفع المعتمد."),
                OfferLabel = launchBadge,
                ReferencePrice = context.ReferenceMonthlyPrice,
                CurrentPrice = context.LaunchMonthlyPrice,
                PriceSuffix = T("/ month", "/ شهريًا"),
                IsProviderHandoff = true,
                Highlights = ProHighlights(language),
                Information = T(
                    "Card details are entered only on the provider’s hosted page. MEP RalviNo stores safe tokens and masked metadata only.",
                    "تُدخل بيانات البطاقة في صفحة مزود الدفع المستضافة فقط. يخزن MEP RalviNo رموزًا آمنة وبيانات مقنّعة فقط."),
                PrimaryAction = Button("Open Secure Checkout", "فتح صفحة الدفع الآمنة", CommercialAccessActionKind.OpenProPaymentProvider),
                SecondaryAction = Button("Back", "رجوع", CommercialAccessActionKind.Back, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.ReviewProPayment => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE72E",
                Title = T("Review Pro purchase", "مراجعة شراء Pro"),
                Subtitle = T("Explicit confirmation is required before any charge.", "يلزم التأكيد الصريح قبل فرض أي رسوم."),
                OfferLabel = launchBadge,
                ReferencePrice = context.ReferenceMonthlyPrice,
                CurrentPrice = context.LaunchMonthlyPrice,
                PriceSuffix = T("/ month", "/ شهريًا"),
                Details = new[]
                {
                    Detail("Plan", "الخطة", "MEP RalviNo Pro"),
                    Detail("Billing", "الفوترة", T("Monthly", "شهريًا")),
                    Detail("Payment method", "أسلوب الدفع", provider),
                    Detail("Cancel anytime", "الإلغاء في أي وقت", T("Yes", "نعم"))
                },
                Information = T(
                    "Your confirmation continues through the provider’s tokenized checkout. No raw card data enters this application.",
                    "ينتقل تأكيدك عبر صفحة الدفع المرمّزة لدى المزود. لا تدخل بيانات البطاقة الخام إلى هذا التطبيق."),
                PrimaryAction = Button("Confirm in Secure Checkout", "التأكيد في صفحة الدفع الآمنة", CommercialAccessActionKind.ConfirmProPurchase),
                SecondaryAction = Button("Back", "رجوع", CommercialAccessActionKind.Back, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.PaymentProcessing => PaymentProcessing(language, context),
            CommercialAccessScreen.PendingVerification => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE895", // Sync/verification
                Title = T("Payment verification pending", "تأكيد الدفع قيد الانتظار"),
                Body = T(
                    "Confirmation is taking longer than expected. This does not mean the payment failed. Check the existing purchase status before starting another purchase.",
                    "يستغرق التأكيد وقتًا أطول من المتوقع. هذا لا يعني فشل الدفع. تحقق من حالة الشراء الحالي قبل بدء شراء آخر."),
                Information = T(
                    "You can close this window, review projects or sign out. Your purchase reference is saved securely; sign in to the same account to check it again.",
                    "يمكنك إغلاق النافذة ومراجعة المشاريع أو تسجيل الخروج. يُحفظ مرجع الشراء بأمان؛ سجّل الدخول بالحساب نفسه للتحقق مجددًا."),
                PrimaryAction = Button("Check payment status", "تحقق من حالة الدفع", CommercialAccessActionKind.RefreshPaymentStatus),
                SecondaryAction = Button("Close and return", "إغلاق وعودة", CommercialAccessActionKind.ContinueCurrentAccess, CommercialButtonTone.Secondary),
                IsWarning = true
            },
            CommercialAccessScreen.ProActivated => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE73E", // Success
                Title = T("MEP RalviNo Pro is active", "تم تفعيل MEP RalviNo Pro"),
                Subtitle = T("You now have full access to paid features.", "أصبح لديك وصول كامل إلى الميزات المدفوعة."),
                StatusBadge = T("LAUNCH OFFER", "عرض الإطلاق"),
                CurrentPrice = context.LaunchMonthlyPrice,
                PriceSuffix = T("/ month", "/ شهريًا"),
                IsSuccess = true,
                Details = new[]
                {
                    Detail("Plan", "الخطة", "MEP RalviNo Pro"),
                    Detail("Status", "الحالة", T("Active", "نشط"), CommercialHighlightTone.Success),
                    Detail("Access", "الوصول", T("All paid features unlocked", "جميع الميزات المدفوعة متاحة")),
                    Detail("Billing cycle", "دورة الفوترة", T("Monthly", "شهرية"))
                },
                Body = T("Thank you for subscribing.", "شكرًا لاشتراكك."),
                PrimaryAction = Button("Go to MEP RalviNo", "الانتقال إلى MEP RalviNo", CommercialAccessActionKind.OpenApplication),
                SecondaryAction = Button("Manage Subscription", "إدارة الاشتراك", CommercialAccessActionKind.ManageSubscription, CommercialButtonTone.Link)
            },
            CommercialAccessScreen.FeatureLockedProRequired => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE72E", // Locked feature
                Title = T("Available with MEP RalviNo Pro", "متاح مع MEP RalviNo Pro"),
                Subtitle = T("Quick Drop requires an active Pro subscription with available runs.", "يتطلب Quick Drop اشتراك Pro نشطًا مع رصيد عمليات متاح."),
                OfferLabel = launchBadge,
                ReferencePrice = context.ReferenceMonthlyPrice,
                CurrentPrice = context.LaunchMonthlyPrice,
                PriceSuffix = T("/ month", "/ شهريًا"),
                Highlights = ProHighlights(language),
                PrimaryAction = Button("Unlock Pro", "تفعيل Pro", CommercialAccessActionKind.StartProPurchase),
                SecondaryAction = Button("Continue with Current Access", "المتابعة بالوصول الحالي", CommercialAccessActionKind.ContinueCurrentAccess, CommercialButtonTone.Link)
            },
            CommercialAccessScreen.MepToolsLocked => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE90F", // MEP tools
                Title = T("MEP Tools", "أدوات MEP"),
                Subtitle = T("Available with MEP RalviNo Pro", "متاحة مع MEP RalviNo Pro"),
                IsMepToolsGrid = true,
                ToolNames = new[]
                {
                    T("Pipe sizing & loss", "تحجيم المواسير وفواقدها"),
                    T("Duct sizing", "تحجيم مجاري الهواء"),
                    T("Cable & voltage drop", "الكابلات وهبوط الجهد"),
                    T("HVAC / chilled water", "التكييف / المياه المبردة"),
                    T("Advanced unit rate", "تحليل سعر الوحدة المتقدم"),
                    T("Labor productivity", "إنتاجية العمالة")
                },
                Information = T(
                    "All engineering tools remain visible but locked until server-authorized Pro access is active.",
                    "تظل جميع الأدوات الهندسية ظاهرة لكنها مقفلة حتى تفعيل وصول Pro المعتمد من الخادم."),
                PrimaryAction = Button("Upgrade to Pro", "الترقية إلى Pro", CommercialAccessActionKind.StartProPurchase),
                SecondaryAction = Button("Continue with Current Access", "المتابعة بالوصول الحالي", CommercialAccessActionKind.ContinueCurrentAccess, CommercialButtonTone.Link)
            },
            CommercialAccessScreen.FreePreviewCompleted => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE711",
                Title = T("Free trial completed", "اكتملت التجربة المجانية"),
                Subtitle = T("All 4 shared trial runs have been used.", "تم استخدام العمليات التجريبية الأربع المشتركة."),
                IsWarning = true,
                Highlights = new[]
                {
                    Highlight("All new productive actions are now locked", "جميع إجراءات الإنتاج الجديدة مقفلة الآن", CommercialHighlightTone.Locked),
                    Highlight("Existing projects remain safe and available for review", "تظل المشروعات الحالية آمنة ومتاحة للمراجعة", CommercialHighlightTone.Success),
                    Highlight("No project data has been deleted", "لم يتم حذف أي بيانات مشروع", CommercialHighlightTone.Success),
                    Highlight("Pro restores new processing and paid features", "يعيد Pro المعالجة الجديدة والميزات المدفوعة")
                },
                PrimaryAction = Button("Upgrade to Pro", "الترقية إلى Pro", CommercialAccessActionKind.StartProPurchase),
                SecondaryAction = Button("View My Projects", "عرض مشروعاتي", CommercialAccessActionKind.ViewProjects, CommercialButtonTone.Secondary),
                TertiaryAction = context.HasEarnedOutput
                    ? Button("Export last authorized result", "تصدير آخر نتيجة معتمدة", CommercialAccessActionKind.DeliverEarnedOutput, CommercialButtonTone.Link)
                    : null
            },
            CommercialAccessScreen.FullPackageExportLimitReached => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE711", // Export blocked
                Title = T("Full package export limit reached", "تم بلوغ حد تصدير الحزمة الكاملة"),
                Subtitle = T("Your shared trial balance is exhausted.", "نفد رصيد تجربتك المشترك."),
                Body = T(
                    "You can continue viewing existing preview projects. Upgrade to Pro for additional full package exports.",
                    "يمكنك متابعة عرض مشروعات المعاينة الحالية. رقِّ إلى Pro للحصول على عمليات تصدير إضافية للحزمة الكاملة."),
                IsWarning = true,
                PrimaryAction = Button("Unlock Pro", "تفعيل Pro", CommercialAccessActionKind.StartProPurchase),
                SecondaryAction = Button("View My Projects", "عرض مشروعاتي", CommercialAccessActionKind.ViewProjects, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.ProcessingBalance => ProcessingBalance(language, context, usedPercent),
            CommercialAccessScreen.AddTenMoreRuns => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE7BF",
                Title = T("Add 10 More Runs", "أضف 10 عمليات أخرى"),
                Subtitle = T("Keep processing new projects without interruption.", "واصل معالجة المشروعات الجديدة دون انقطاع."),
                CurrentPrice = context.TopUpPrice,
                Details = new[]
                {
                    Detail("Pack", "الحزمة", T("10 additional runs", "10 عمليات إضافية")),
                    Detail("Type", "النوع", T("One-time purchase", "شراء لمرة واحدة")),
                    Detail("Payment method", "أسلوب الدفع", provider)
                },
                Information = T(
                    "Runs are added only after the provider confirms successful payment. This is not another subscription.",
                    "تُضاف العمليات فقط بعد تأكيد مزود الدفع نجاح العملية. هذا ليس اشتراكًا آخر."),
                PrimaryAction = Button("Confirm Secure Purchase", "تأكيد الشراء الآمن", CommercialAccessActionKind.ConfirmTopUpPurchase),
                SecondaryAction = Button("Back", "رجوع", CommercialAccessActionKind.Back, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.ManageSubscription => ManageSubscription(language, context, usedPercent),
            CommercialAccessScreen.EnableRenewalConfirmation => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE787",
                Title = T("Enable automatic renewal?", "تفعيل التجديد التلقائي؟"),
                Body = T(
                    "Your subscription will renew at USD 4.99 each month, subject to checkout terms. Confirm only if you agree to recurring billing.",
                    "سيتجدد اشتراكك بمبلغ 4.99 دولار أمريكي كل شهر وفق شروط الدفع. أكّد فقط إذا وافقت على الفوترة المتكررة."),
                PrimaryAction = Button("Enable automatic renewal", "تفعيل التجديد التلقائي", CommercialAccessActionKind.ConfirmEnableRenewal, CommercialButtonTone.Primary),
                SecondaryAction = Button("Back", "رجوع", CommercialAccessActionKind.ManageSubscription, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.PaymentFailed => PaymentFailed(language, context),
            CommercialAccessScreen.CancelSubscriptionConfirmation => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE711", // cancel
                Title = T("Cancel your subscription?", "هل تريد إلغاء اشتراكك؟"),
                Subtitle = context.CancellationOnly
                    ? T("Stop future renewal charges. No paid access will be added.", "أوقف رسوم التجديد المستقبلية. لن تتم إضافة وصول مدفوع.")
                    : T("Paid access remains active until the end of the current billing period.", "يظل الوصول المدفوع نشطًا حتى نهاية فترة الفوترة الحالية."),
                Body = T(
                    "Your projects, purchased top-ups and account data will not be deleted.",
                    "لن تُحذف مشروعاتك أو أرصدة الشراء الإضافية أو بيانات حسابك."),
                IsWarning = true,
                PrimaryAction = Button("Keep Subscription", "الاحتفاظ بالاشتراك", CommercialAccessActionKind.KeepSubscription, CommercialButtonTone.Primary),
                SecondaryAction = Button("Yes, Cancel", "نعم، إلغاء", CommercialAccessActionKind.ConfirmCancellation, CommercialButtonTone.Destructive)
            },
            CommercialAccessScreen.SubscriptionCancelled => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE73E", // cancelled success
                Title = T("Subscription cancelled", "تم إلغاء الاشتراك"),
                Subtitle = T("Your access remains active until the end of the current billing period.", "يظل وصولك نشطًا حتى نهاية فترة الفوترة الحالية."),
                Body = T("Your projects and account data remain safe. You can resubscribe later.", "تظل مشروعاتك وبيانات حسابك آمنة، ويمكنك إعادة الاشتراك لاحقًا."),
                IsSuccess = true,
                PrimaryAction = Button("Go to MEP RalviNo", "الانتقال إلى MEP RalviNo", CommercialAccessActionKind.OpenApplication),
                SecondaryAction = Button("Manage Subscription", "إدارة الاشتراك", CommercialAccessActionKind.ManageSubscription, CommercialButtonTone.Secondary)
            },
            CommercialAccessScreen.ProcessingBalanceUsed => new CommercialAccessPresentation
            {
                Screen = screen,
                IconGlyph = "\uE711",
                Title = T("Processing balance used", "تم استخدام رصيد المعالجة"),
                Subtitle = T("You’ve used the included monthly processing allowance.", "استخدمت رصيد المعالجة الشهري المتاح."),
                Body = T(
                    "Existing projects remain available for review. Add runs to restore all productive tools, including Quick Drop.",
                    "تظل المشروعات متاحة للمراجعة. أضف عمليات لاستعادة جميع أدوات الإنتاج، بما فيها Quick Drop."),
                UsagePercent = 0,
                IsWarning = true,
                PrimaryAction = Button($"{T("Add 10 More Runs", "أضف 10 عمليات أخرى")} — {context.TopUpPrice}", $"{T("Add 10 More Runs", "أضف 10 عمليات أخرى")} — {context.TopUpPrice}", CommercialAccessActionKind.OpenTopUpPurchase),
                SecondaryAction = Button("View My Projects", "عرض مشروعاتي", CommercialAccessActionKind.ViewProjects, CommercialButtonTone.Secondary),
                TertiaryAction = context.HasEarnedOutput
                    ? Button("Export last authorized result", "تصدير آخر نتيجة معتمدة", CommercialAccessActionKind.DeliverEarnedOutput, CommercialButtonTone.Link)
                    : null
            },
            _ => throw new ArgumentOutOfRangeException(nameof(screen), screen, null)
        };
    }

    /// <summary>
    /// Shared list of Pro benefits for ProProviderHandoff and FeatureLockedProRequired, so both
    /// screens show the same list. Each highlight is built without a tone argument, which gives it
    /// the highlight type's default tone. A new array is built on every call.
    /// </summary>
    private static IReadOnlyList<CommercialAccessHighlight> ProHighlights(AppLanguage language)
    {
        // Same language helper as in Create, redeclared because local functions from Create are
        // not visible here.
        string T(string english, string arabic) => CommercialAccessLanguage.Pick(language, english, arabic);

        // The Quick DropBox entry uses identical English and Arabic text, so the product name
        // stays untranslated in both languages.
        return new[]
        {
            new CommercialAccessHighlight(T("Monthly processing allowance included", "يشمل رصيد معالجة شهريًا")),
            new CommercialAccessHighlight(T("Quick DropBox", "Quick DropBox")),
            new CommercialAccessHighlight(T("RFQ Mail Center and Company Template", "مركز طلبات الأسعار وقالب الشركة")),
            new CommercialAccessHighlight(T("All MEP Tools", "جميع أدوات MEP")),
            new CommercialAccessHighlight(T("Full MEP Package workflows", "سير عمل حزمة MEP الكاملة"))
        };
    }

    /// <summary>
    /// Builds the waiting screen shown while a purchase or trial start is being confirmed. The text
    /// depends on context.PendingPurchase. There is no primary action, only a Close and return
    /// button, because the result is only known when the status is checked again.
    /// </summary>
    private static CommercialAccessPresentation PaymentProcessing(
        AppLanguage language,
        CommercialAccessContext context)
    {
        // Language helper for this builder; it captures the language parameter.
        string T(string english, string arabic) => CommercialAccessLanguage.Pick(language, english, arabic);
        // Picks the title, subtitle and body as one tuple per purchase kind. FreePreview stresses
        // that nothing is charged, and TopUp stresses that runs are added only after server
        // confirmation. Every other value, including a null PendingPurchase if the property allows
        // one, falls through to the Pro subscription wording.
        var (title, subtitle, body) = context.PendingPurchase switch
        {
            CommercialPurchaseKind.FreePreview => (
                T("Starting your free trial", "جارٍ بدء تجربتك المجانية"),
                T("No charge is being made and no subscription is being created.", "لا يتم فرض رسوم ولا إنشاء اشتراك."),
                T("Verifying your account and durable trial allowance securely.", "جارٍ التحقق الآمن من حسابك ورصيد التجربة الدائم.")),
            CommercialPurchaseKind.TopUp => (
                T("Processing your one-time purchase", "جارٍ تنفيذ عملية الشراء لمرة واحدة"),
                T("Waiting for secure server confirmation.", "بانتظار تأكيد آمن من الخادم."),
                T("Runs will be added only after successful server confirmation.", "لن تُضاف العمليات إلا بعد تأكيد الخادم نجاح الدفع.")),
            _ => (
                T("Processing your Pro purchase", "جارٍ تنفيذ شراء Pro"),
                T("Waiting for secure server confirmation.", "بانتظار تأكيد آمن من الخادم."),
                T("Verifying payment, creating the subscription, and finalizing access.", "جارٍ التحقق من الدفع وإنشاء الاشتراك وإتمام الوصول.")),
        };

        // IsProviderHandoff is set here as on ProProviderHandoff, so the view can style the two
        // alike. Only SecondaryAction is filled, and it sends ContinueCurrentAccess to leave while
        // the purchase stays pending.
        return new CommercialAccessPresentation
        {
            Screen = CommercialAccessScreen.PaymentProcessing,
            IconGlyph = "\uE895", // Sync
            Title = title,
            Subtitle = subtitle,
            Body = body,
            IsProviderHandoff = true,
            Information = T(
                "You can close this window safely. Your purchase will be verified when you check its status again.",
                "يمكنك إغلاق هذه النافذة بأمان. سيتم التحقق من الشراء عند مراجعة حالته مجددًا."),
            SecondaryAction = new CommercialAccessButton(T("Close and return", "إغلاق وعودة"), CommercialAccessActionKind.ContinueCurrentAccess, CommercialButtonTone.Secondary)
        };
    }

    /// <summary>
    /// Builds the balance screen in one of two forms. Trial users have a non-null
    /// TrialRunsRemaining and get a four-run meter. Other users get the monthly percentage meter.
    /// The remaining parameter is the clamped 0 to 100 percentage from Create.
    /// </summary>
    private static CommercialAccessPresentation ProcessingBalance(
        AppLanguage language,
        CommercialAccessContext context,
        int remaining)
    {
        // Language helper for this builder.
        string T(string english, string arabic) => CommercialAccessLanguage.Pick(language, english, arabic);
        // A non-null trial count selects the trial form, even when a monthly percentage is also
        // present. A null count falls through to the subscription form below.
        if (context.TrialRunsRemaining is { } trialRemaining)
        {
            // The count of remaining trial runs is clamped to 0 to 4, which keeps the meter at or
            // below 100. For example, 3 runs left gives UsagePercent 75 and UsageValue "3/4". A
            // stored 7 shows as 100 and "4/4".
            var trialUsedCount = Math.Clamp(trialRemaining, 0, 4);
            // Zero runs left switches the whole screen: IsWarning is set, and the body says the
            // allowance is used. The primary button becomes View My Projects, and the secondary
            // button is dropped so that action does not appear twice. The export button can appear
            // only in this zero case, and only with HasEarnedOutput.
            return new CommercialAccessPresentation
            {
                Screen = CommercialAccessScreen.ProcessingBalance,
                IconGlyph = "\uE9D2", // analytics
                Title = T("Trial Processing Balance", "رصيد المعالجة التجريبي"),
                Subtitle = T("Your 4-run free trial", "تجربتك المجانية المكونة من 4 عمليات"),
                StatusBadge = T("Free trial", "تجربة مجانية"),
                UsagePercent = trialUsedCount * 25,
                UsageValue = $"{trialUsedCount}/4",
                IsWarning = trialUsedCount == 0,
                Body = trialUsedCount == 0
                    ? T("Your trial allowance is used. Existing projects remain available for review.", "تم استخدام رصيد التجربة. تظل المشروعات الحالية متاحة للمراجعة.")
                    : T("All ordinary tools share this trial allowance.", "تشترك جميع الأدوات العادية في رصيد التجربة هذا."),
                Information = T("Quick Drop remains locked during the free trial.", "يبقى Quick Drop مقفلاً أثناء التجربة المجانية."),
                PrimaryAction = trialUsedCount == 0
                    ? new CommercialAccessButton(T("View My Projects", "عرض مشروعاتي"), CommercialAccessActionKind.ViewProjects)
                    : new CommercialAccessButton(T("Continue Trial", "متابعة التجربة"), CommercialAccessActionKind.ContinueCurrentAccess),
                SecondaryAction = trialUsedCount > 0
                    ? new CommercialAccessButton(T("View My Projects", "عرض مشروعاتي"), CommercialAccessActionKind.ViewProjects, CommercialButtonTone.Secondary)
                    : null,
                TertiaryAction = trialUsedCount == 0 && context.HasEarnedOutput
                    ? new CommercialAccessButton(T("Export last authorized result", "تصدير آخر نتيجة معتمدة"), CommercialAccessActionKind.DeliverEarnedOutput, CommercialButtonTone.Link)
                    : null
            };
        }

        // Low means 1% to 10% remaining. Exactly 0 is not low; it is handled by the consumed flag
        // instead.
        var low = remaining is > 0 and <= 10;
        // The pattern "is not > 0" is true for null as well as for zero or negative extras. For
        // example, remaining 0 with no extras gives consumed. Remaining 0 with 3 purchased extra
        // runs is neither consumed nor low, so the screen shows the on-track message without a
        // warning.
        var consumed = remaining == 0 && context.PurchasedExtraRemaining is not > 0;
        // Purchased extras, when known, add two detail rows: the count, formatted with the
        // invariant culture, and a rollover note. An unknown count gives an empty detail list
        // rather than null. When the balance is consumed, the primary button opens the top-up
        // purchase with the price in its label, and the export button can appear. Otherwise the
        // primary button opens Manage Subscription.
        return new CommercialAccessPresentation
        {
            Screen = CommercialAccessScreen.ProcessingBalance,
            IconGlyph = "\uE9D2", // usage
            Title = T("Processing Usage", "استخدام المعالجة"),
            Subtitle = T("Your monthly processing allowance", "رصيد المعالجة الشهري"),
            Details = context.PurchasedExtraRemaining is { } extra
                ? new[]
                {
                    new CommercialAccessDetail(
                        T("Purchased Extra Runs", "العمليات الإضافية المشتراة"),
                        extra.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new CommercialAccessDetail(T("Rollover", "الترحيل"), T("Never expires · active subscription required", "لا تنتهي صلاحيتها · يلزم اشتراك نشط"))
                }
                : Array.Empty<CommercialAccessDetail>(),
            UsagePercent = remaining,
            IsWarning = consumed || low,
            Body = consumed
                ? T("Processing balance used", "تم استخدام رصيد المعالجة")
                : low
                    ? T("Processing balance is running low", "رصيد المعالجة أوشك على النفاد")
                    : T("You’re on track. Keep estimating with confidence.", "أنت على المسار الصحيح. واصل إعداد تقديراتك بثقة."),
            Information = T(
                "Only successful processing of genuinely new or materially reprocessed source packages consumes balance. Existing-project review remains available.",
                "يُستهلك الرصيد فقط عند نجاح معالجة حزمة مصدر جديدة فعلًا أو إعادة معالجة بيانات تغيرت جوهريًا. تظل مراجعة المشروعات الحالية متاحة."),
            PrimaryAction = consumed
                ? new CommercialAccessButton($"{T("Add 10 More Runs", "أضف 10 عمليات أخرى")} — {context.TopUpPrice}", CommercialAccessActionKind.OpenTopUpPurchase)
                : new CommercialAccessButton(T("Manage Subscription", "إدارة الاشتراك"), CommercialAccessActionKind.ManageSubscription),
            SecondaryAction = new CommercialAccessButton(T("View My Projects", "عرض مشروعاتي"), CommercialAccessActionKind.ViewProjects, CommercialButtonTone.Secondary),
            TertiaryAction = consumed && context.HasEarnedOutput
                ? new CommercialAccessButton(T("Export last authorized result", "تصدير آخر نتيجة معتمدة"), CommercialAccessActionKind.DeliverEarnedOutput, CommercialButtonTone.Link)
                : null
        };
    }

    /// <summary>
    /// Builds the billing and usage summary. It shows seven detail rows, a Refresh button that
    /// reopens ManageSubscription, and up to three further buttons. Those buttons depend on
    /// CancellationOnly, SubscriptionStatus, BillingPortalAvailable, PendingRenewalChoice,
    /// AutoRenewEnabled and CanEnableRenewal. The remaining parameter is the clamped percentage
    /// from Create.
    /// </summary>
    private static CommercialAccessPresentation ManageSubscription(
        AppLanguage language,
        CommercialAccessContext context,
        int remaining)
    {
        // Language helper for this builder.
        string T(string english, string arabic) => CommercialAccessLanguage.Pick(language, english, arabic);
        // Dates follow the interface language. Arabic uses the ar-EG culture, so month names and
        // digits come from that culture. Every other language uses en-US.
        var culture = language == AppLanguage.Arabic
            ? CultureInfo.GetCultureInfo("ar-EG")
            : CultureInfo.GetCultureInfo("en-US");
        // CancellationOnly always shows "No paid access", whatever the dates are. Otherwise the
        // next billing date is formatted as day, short month and four-digit year. For example, a
        // date of the 3rd of March 2025 shows as "3 Mar 2025" in English. A null date falls back
        // to a line saying the billing service provides it.
        var paidThrough = context.CancellationOnly
            ? T("No paid access", "لا يوجد وصول مدفوع")
            : context.NextBillingDate?.ToString("d MMM yyyy", culture) ?? T("Provided by billing service", "يحدده نظام الفوترة");
        // Same low band as the balance screen: 1% to 10% remaining. It colours the allowance row
        // as Warning, fills the Information text and sets IsWarning. Otherwise Information is an
        // empty string, not null.
        var low = remaining is > 0 and <= 10;
        // Rows that depend on renewal read AutoRenewEnabled as three states: true, false and null
        // (not confirmed). The renewal date and price are shown only when it is true. The price
        // row shows the fixed USD 4.99 text only when RenewalAmountMinor equals 499. The tertiary
        // button follows a fixed order. A pending renewal choice comes first: true maps to
        // EnableRenewal and false to CancelSubscription. Next comes turning off an active renewal,
        // then enabling a disabled renewal when that is allowed. Otherwise there is none.
        return new CommercialAccessPresentation
        {
            Screen = CommercialAccessScreen.ManageSubscription,
            IconGlyph = "\uE713", // Settings
            Title = T("Manage subscription", "إدارة الاشتراك"),
            Subtitle = T("View billing and usage details.", "اعرض تفاصيل الفوترة والاستخدام."),
            Details = new[]
            {
                new CommercialAccessDetail(T("Current plan", "الخطة الحالية"), context.CancellationOnly ? T("Subscription billing only", "إدارة فوترة الاشتراك فقط") : "MEP RalviNo Pro"),
                new CommercialAccessDetail(T("Automatic renewal", "التجديد التلقائي"), context.AutoRenewEnabled == true ? T("On", "مفعّل") : context.AutoRenewEnabled == false ? T("Off", "متوقف") : T("Not confirmed — refresh", "غير مؤكد — حدّث الحالة")),
                new CommercialAccessDetail(T("Paid through", "مدفوع حتى"), paidThrough),
                new CommercialAccessDetail(T("Next renewal date", "موعد التجديد التالي"), context.AutoRenewEnabled == true ? context.RenewalBillingDate?.ToString("d MMM yyyy", culture) ?? T("Not confirmed", "غير مؤكد") : T("Not scheduled or not confirmed", "غير مجدول أو غير مؤكد")),
                new CommercialAccessDetail(T("Next renewal price", "سعر التجديد التالي"), context.AutoRenewEnabled == true && context.RenewalAmountMinor == 499 ? T("USD 4.99 / month", "4.99 دولار أمريكي / شهر") : T("Not scheduled or not confirmed", "غير مجدول أو غير مؤكد")),
                new CommercialAccessDetail(T("Monthly allowance", "الرصيد الشهري"), $"{remaining}% {T("remaining", "متبقٍ")}", low ? CommercialHighlightTone.Warning : CommercialHighlightTone.Standard),
                new CommercialAccessDetail(T("Purchased Extra Runs", "العمليات الإضافية المشتراة"), context.PurchasedExtraRemaining?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? T("Not confirmed", "غير مؤكد"))
            },
            Information = low
                ? T("Processing balance is running low. Add more runs when needed.", "رصيد المعالجة أوشك على النفاد. أضف مزيدًا من العمليات عند الحاجة.")
                : string.Empty,
            IsWarning = low,
            PrimaryAction = new CommercialAccessButton(T("Refresh subscription", "تحديث حالة الاشتراك"), CommercialAccessActionKind.ManageSubscription, CommercialButtonTone.Secondary),
            SecondaryAction = context.CancellationOnly
                ? null
                : context.SubscriptionStatus is "active" or "cancelling"
                    ? new CommercialAccessButton(T("Add 10 More Runs", "أضف 10 عمليات أخرى"), CommercialAccessActionKind.OpenTopUpPurchase, CommercialButtonTone.Secondary)
                    : new CommercialAccessButton(T("Subscribe", "اشتراك"), CommercialAccessActionKind.StartProPurchase, CommercialButtonTone.Secondary),
            BillingAction = context.BillingPortalAvailable
                ? new CommercialAccessButton(T("Billing history & payment method", "الفواتير وطريقة الدفع"), CommercialAccessActionKind.UpdatePaymentMethod, CommercialButtonTone.Link)
                : null,
            TertiaryAction = context.PendingRenewalChoice is { } pendingChoice
                ? new CommercialAccessButton(T("Review pending renewal change", "مراجعة تغيير التجديد المعلق"), pendingChoice
                    ? CommercialAccessActionKind.EnableRenewal
                    : CommercialAccessActionKind.CancelSubscription, CommercialButtonTone.Link)
                : context.AutoRenewEnabled == true
                    ? new CommercialAccessButton(T("Turn off automatic renewal", "إيقاف التجديد التلقائي"), CommercialAccessActionKind.CancelSubscription, CommercialButtonTone.Destructive)
                    : context.AutoRenewEnabled == false && context.CanEnableRenewal
                        ? new CommercialAccessButton(T("Enable automatic renewal", "تفعيل التجديد التلقائي"), CommercialAccessActionKind.EnableRenewal, CommercialButtonTone.Link)
                        : null
        };
    }

    /// <summary>
    /// Builds the failure screen. It offers three ways forward: retry, switch payment method, or go
    /// back. The subtitle names the failed step according to context.PendingPurchase.
    /// </summary>
    private static CommercialAccessPresentation PaymentFailed(
        AppLanguage language,
        CommercialAccessContext context)
    {
        // Language helper for this builder.
        string T(string english, string arabic) => CommercialAccessLanguage.Pick(language, english, arabic);
        // The fragment is placed into the subtitle template below. TopUp says "one-time purchase",
        // FreePreview has its own wording, and any other kind, including the Pro subscription,
        // says "payment".
        var action = context.PendingPurchase switch
        {
            CommercialPurchaseKind.FreePreview => T("payment-method verification", "التحقق من أسلوب الدفع"),
            CommercialPurchaseKind.TopUp => T("one-time purchase", "عملية الشراء لمرة واحدة"),
            _ => T("payment", "الدفع")
        };
        // The subtitle template comes from T, so the {0} placeholder must stay in both
        // translations. The template is formatted with the current culture, not the culture of the
        // chosen language. IsError marks this as the only error-state screen in the catalog.
        return new CommercialAccessPresentation
        {
            Screen = CommercialAccessScreen.PaymentFailed,
            IconGlyph = "\uE711", // error
            Title = T("Payment was not successful", "لم تنجح عملية الدفع"),
            Subtitle = string.Format(CultureInfo.CurrentCulture, T("No charge was completed. Retry the {0} securely.", "لم تكتمل أي رسوم. أعد محاولة {0} بصورة آمنة."), action),
            IsError = true,
            PrimaryAction = new CommercialAccessButton(T("Try Again", "إعادة المحاولة"), CommercialAccessActionKind.TryPaymentAgain),
            SecondaryAction = new CommercialAccessButton(T("Use a Different Payment Method", "استخدام أسلوب دفع آخر"), CommercialAccessActionKind.UseDifferentPaymentMethod, CommercialButtonTone.Secondary),
            TertiaryAction = new CommercialAccessButton(T("Back", "رجوع"), CommercialAccessActionKind.Back, CommercialButtonTone.Link)
        };
    }
}
