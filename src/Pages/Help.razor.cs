/*
 * Renders the Help page as a hand-built Blazor component: a fixed table of topic cards, grouped
 * under headings, with a search box that narrows them as the user types. The static Topics array
 * holds all the text. The Matches property filters it against the current _query. BuildRenderTree
 * draws a header card with the search input, a result count and a Clear button, then one section
 * per group, then a "nothing matched" card when the filter leaves no topics. Each keystroke writes
 * _query through the input binder, which triggers a re-render, and that re-render runs Matches
 * again with the new text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarmeTo.POS.Services;
using GarmeTo.POS.Services.Navigation;
using GarmeTo.POS.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace GarmeTo.POS.Pages
{
    /// <summary>
    /// How to run the till. Written for a coffee-shop owner, not a developer - plain
    /// English, steps in the order a person would actually do them, and no internal
    /// terms (state, dispatcher, pipeline, marshalling...).
    ///
    /// The search box is the whole point. Someone mid-rush types one word ("void",
    /// "cash", "PIN") and gets that section and no other.
    /// </summary>
    [Route("/Help")]
    public class Help : CosmicMainLayoutPageComponentBase
    {
        [Inject] private PosSessionService Session { get; set; } = default!;

        /// <summary>
        /// Current search text, starting empty so every topic shows on first load. The oninput
        /// binder rewrites it on each keystroke and the Clear button resets it. Matches reads it
        /// fresh every time it is enumerated.
        /// </summary>
        private string _query = string.Empty;

        /// <summary>
        /// The help content itself, in display order. GroupBy keeps keys in order of first
        /// appearance and items in array order, so this order decides both the section order and
        /// the card order. A topic joins a section only if its Group string matches exactly:
        /// "Serving customers" collects the first four entries. Keywords are never shown on the
        /// page and exist only to widen search hits.
        /// </summary>
        private static readonly Topic[] Topics =
        {
            new("Serving customers", "Sign in", "fa-solid fa-right-to-bracket",
                Steps: new[]
                {
                    "Enter your PIN on the login screen and press the arrow.",
                    "Sales, voids and discounts are all recorded against whoever is signed in.",
                    "Use Logout when you step away so the next person signs in as themselves."
                },
                Warning: "After 5 wrong PINs in a row the till locks everyone out for a short period, "
                         + "doubling each time. Wait for it to clear — there is no override at the till.",
                Keywords: "login pin password sign on lock unlock"),

            new("Serving customers", "Take an order", "fa-solid fa-utensils",
                Steps: new[]
                {
                    "Pick the dining occasion (Dine In, Carry Out, Delivery, Counter Service).",
                    "Tap a menu category, then tap items to add them to the ticket.",
                    "Choose any toppings or options when the modifier screen opens.",
                    "The ticket panel on the right shows Subtotal, Tax and Total as you go."
                },
                Points: new[]
                {
                    "Back steps up one level in the menu grid."
                },
                Keywords: "order ticket menu item modifier topping occasion dine in carry out"),

            new("Serving customers", "Take payment", "fa-solid fa-cash-register",
                Steps: new[]
                {
                    "With the ticket open, press Pay.",
                    "Choose the payment type (Cash, card types, Check, Charge, Gift Card).",
                    "Tap a quick amount such as Exact, or type the amount in the box.",
                    "Press Apply. The screen shows change due and marks the ticket PAID.",
                    "Press Done to close the ticket."
                },
                Warning: "Tapping a quick amount only fills the box — you still have to press Apply "
                         + "to record the payment.",
                Keywords: "pay tender cash change payment apply exact paid"),

            new("Serving customers", "Split, park and combine", "fa-solid fa-layer-group",
                Points: new[]
                {
                    "Split moves items onto separate payers so a table can pay separately.",
                    "Park holds a ticket under a label so you can start another and come back to it.",
                    "Combine merges one ticket into another — items are renumbered and any payments "
                    + "move across."
                },
                Keywords: "split park hold combine merge seat payer table"),

            new("Fixing mistakes", "Void an item or a ticket", "fa-solid fa-ban",
                Steps: new[]
                {
                    "Press Void on the item, or Void Ticket for the whole sale.",
                    "Choose a void reason.",
                    "Add a comment if it helps explain what happened — optional.",
                    "Confirm."
                },
                Warning: "Voiding needs an employee with void permission, and every void records who "
                         + "rang it, who authorised it, the reason and the time. Never re-ring around a "
                         + "mistake — it breaks the audit trail your end of day depends on.",
                Keywords: "void cancel mistake remove delete refund reason manager"),

            new("Fixing mistakes", "Discounts", "fa-solid fa-percent",
                Points: new[]
                {
                    "Discounts are applied from the ticket and reduce the amount due.",
                    "Applying one needs discount permission — it is separate from being able to take payment.",
                    "Every discount is recorded against the employee who applied it and shows on the "
                    + "discount report."
                },
                Keywords: "discount promo coupon comp money off percent"),

            new("Fixing mistakes", "Adjust a tip", "fa-solid fa-hand-holding-dollar",
                Points: new[]
                {
                    "Tips can be adjusted on a payment after the ticket is closed.",
                    "Adjusting a tip needs the same permission as taking payment, because it changes "
                    + "what was collected."
                },
                Keywords: "tip gratuity adjust"),

            new("Self checkout", "Run a self-checkout till", "fa-solid fa-basket-shopping",
                Steps: new[]
                {
                    "From the login screen, press Self Checkout instead of entering a PIN.",
                    "The till switches to self-checkout mode — the sidebar reduces to the POS Menu only.",
                    "Press Employee Login in the top right to hand the till back to staff."
                },
                Points: new[]
                {
                    "Self checkout signs in as its own account, so its sales are never recorded against "
                    + "the last cashier.",
                    "It can take payment but cannot apply discounts, void, or manage cash."
                },
                Warning: "Leaving the till on Employee Login rather than Self Checkout means a customer is "
                         + "operating it with that employee's permissions. Always return it to self checkout.",
                Keywords: "self checkout customer unattended kiosk"),

            new("Cash and end of day", "Cash drawer", "fa-solid fa-sack-dollar",
                Points: new[]
                {
                    "Record every cash movement that is not a sale — paying a delivery, dropping to the "
                    + "safe, adding change.",
                    "Anything taken out without an entry shows up as a shortage at close, and cannot be "
                    + "told apart from a real loss afterwards."
                },
                Keywords: "drawer paid in paid out float safe deposit no sale petty cash"),

            new("Cash and end of day", "End of day", "fa-solid fa-calendar-check",
                Steps: new[]
                {
                    "Make sure every ticket is paid or voided — open tickets block the close.",
                    "Check the GarmeTo for the day and look into any large over or short.",
                    "Close the day."
                },
                Warning: "A closed day cannot simply be reopened, which is what makes the numbers "
                         + "trustworthy. Sort out open tickets first.",
                Keywords: "end of day eod close garmeto reconcile deposit"),

            new("Cash and end of day", "Which day a sale belongs to", "fa-solid fa-clock",
                Points: new[]
                {
                    "A trading day does not end at midnight. It rolls in the early hours (4am by default).",
                    "A sale rung at 1am belongs to the night before, and is filed under that day.",
                    "When looking for late-night takings, search the business date — not last night's "
                    + "calendar date."
                },
                Keywords: "business date calendar date midnight roll hour late night missing sales"),

            new("Managing the shop", "Staff and PINs", "fa-solid fa-users",
                Points: new[]
                {
                    "Each employee has a role, and the role decides what they can do: taking payment, "
                    + "discounting and voiding are separate permissions.",
                    "Change your own PIN in Settings — you need your current PIN to do it.",
                    "A manager can reset someone else's PIN in Settings without knowing the old one."
                },
                Warning: "PINs cannot be looked up, only reset. New PINs must be at least 4 digits and "
                         + "cannot be all one digit or a simple run like 1234. Reset a PIN when someone leaves.",
                Keywords: "employee staff pin permission role manager reset password security"),

            new("Managing the shop", "Menu and prices", "fa-solid fa-list",
                Points: new[]
                {
                    "Menu Items holds what you sell and the prices.",
                    "The POS Menu screen is the button grid staff actually tap, arranged into categories.",
                    "Colour the buttons so staff can find things by sight during a rush."
                },
                Keywords: "menu items price product button grid category"),

            new("Managing the shop", "Reports", "fa-solid fa-chart-bar",
                Points: new[]
                {
                    "Reports cover sales, payments, discounts, voids, labour and tax for a chosen day or "
                    + "range.",
                    "The GarmeTo is the one to reconcile the day's cash against.",
                    "Voids and discounts are worth a regular look — both are recorded per employee."
                },
                Keywords: "report sales figures takings tax labour void discount dashboard"),

            new("When something is wrong", "Common problems", "fa-solid fa-screwdriver-wrench",
                Points: new[]
                {
                    "Locked out after wrong PINs — wait for the lockout to clear, it grows each time.",
                    "Cannot take payment or discount — the role is missing that permission, check Settings.",
                    "Drawer is short — look for cash moved without a paid-out entry.",
                    "End of day will not close — there is an open ticket; pay or void it.",
                    "Last night's sales look missing — they are on the previous business day, not the "
                    + "calendar day."
                },
                Keywords: "problem issue not working stuck error missing wrong help")
        };

        /// <summary>
        /// One help card. Steps become a numbered list, Points a bulleted list and Warning a yellow
        /// alert, and each is skipped when null. Icon is a Font Awesome class string that gets
        /// spacing classes appended. Keywords defaults to an empty string, so the search text never
        /// contains a null from it.
        /// </summary>
        private sealed record Topic(
            string Group,
            string Title,
            string Icon,
            string[]? Steps = null,
            string[]? Points = null,
            string? Warning = null,
            string Keywords = "");

        /// <summary>
        /// Topics matching the current query, recomputed on every enumeration with no caching.
        /// BuildRenderTree enumerates it up to three times per render (Count, GroupBy, Any), and
        /// each pass reruns the filter over every topic.
        /// </summary>
        private IEnumerable<Topic> Matches
        {
            get
            {
                // Trimming makes a query of only spaces count as no query. The null-conditional
                // guards _query, although the field is initialised to empty.
                var q = _query?.Trim();
                // With no query, every topic is returned and the page shows all sections.
                if (string.IsNullOrEmpty(q)) return Topics;

                // All words must appear somewhere in the topic - so "void ticket" finds it
                // even though the two words live in different sentences.
                string[] terms = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // Where is lazy, so the lambda runs each time the caller enumerates the result,
                // not here.
                return Topics.Where(t =>
                {
                    // The searchable text joins title, group, keywords, every step, every point
                    // and the warning, then lowercases it. A null Warning adds nothing to the
                    // concatenation. Icon is left out, so class names like "fa-solid" never
                    // produce hits.
                    string hay = ($"{t.Title} {t.Group} {t.Keywords} "
                               + string.Join(' ', t.Steps ?? Array.Empty<string>()) + " "
                               + string.Join(' ', t.Points ?? Array.Empty<string>()) + " "
                               + t.Warning).ToLowerInvariant();
                    // Each term must occur as a substring, compared in lower case. For "Void
                    // ticket" the terms are "void" and "ticket", and both appear in the void
                    // topic's text, so it matches. Because this is substring matching, "pay" also
                    // matches "payment" and "payer". Terms are split on spaces only, so a tab
                    // stays inside a term.
                    return terms.All(term => hay.Contains(term.ToLowerInvariant()));
                });
            }
        }

        /// <summary>
        /// The markup is built by hand. Each sequence number is a fixed constant tied to its call
        /// site, which lets Blazor's diff line up frames between renders, so numbers inside loops
        /// repeat by design. Every OpenElement needs a matching CloseElement in the same branch, or
        /// the tree is malformed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Outer row that holds the header card, every group section and the empty-state card,
            // closed at the very end.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row g-4");

            // Header card: title, search box, result count and the notices link.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-12");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card-body py-4");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex flex-wrap align-items-center gap-3");
            // Static raw HTML for the title and icon. It is safe to emit as markup here only
            // because it contains no user text.
            builder.AddMarkupContent(10, "<h4 class=\"fw-bold mb-0\"><i class=\"fa-solid fa-circle-question me-2 text-primary\"></i>Help</h4>");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "flex-grow-1");
            builder.AddAttribute(13, "style", "min-width: 220px; max-width: 420px;");
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "class", "form-control form-control-solid");
            builder.AddAttribute(16, "placeholder", "Search help — try 'void', 'close', 'PIN'");
            // Writes the current query into the input so that Clear and other re-renders update
            // what the box shows.
            builder.AddAttribute(17, "value", BindConverter.FormatValue(_query));
            // oninput, rather than onchange, updates _query on every keystroke. The callback
            // targets this component, so each call re-renders it and reruns the filter.
            builder.AddAttribute(18, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
            // Tells the renderer that the browser itself changes "value" on this element, which
            // keeps Blazor's stored value in step with what the user has typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // The count and Clear button appear only for non-blank text, which matches the trim
            // rule in Matches, where blank text means no filter.
            if (!string.IsNullOrWhiteSpace(_query))
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "text-muted fs-7");
                // Count enumerates Matches, which runs the full filter once just for this number.
                builder.AddContent(21, Matches.Count());
                builder.AddContent(22, " result(s)");
                builder.CloseElement();

                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "btn btn-sm btn-light");
                // Clearing the field re-renders through the component's event callback, and all
                // topics return.
                builder.AddAttribute(25, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _query = string.Empty));
                builder.AddContent(26, "Clear");
                builder.CloseElement();
            }

            // Relative link to the Licenses page, pushed to the right of the header row by
            // ms-auto.
            builder.AddMarkupContent(27, "<a class=\"btn btn-sm btn-link ms-auto fs-8\" href=\"Licenses\">Open-source notices</a>");
            // These four closes end the flex row, card body, card and column opened for the
            // header. The input's own div was already closed above.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // One section per group, one card per topic.
            foreach (var group in Matches.GroupBy(t => t.Group))
            {
                // Each group becomes a full-width column holding a heading and a nested row of
                // topic cards.
                builder.OpenElement(28, "div");
                builder.AddAttribute(29, "class", "col-12");
                builder.OpenElement(30, "h5");
                builder.AddAttribute(31, "class", "fw-bold text-gray-700 mb-3");
                builder.AddContent(32, group.Key);
                builder.CloseElement();

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "row g-4");

                foreach (var topic in group)
                {
                    builder.OpenElement(35, "div");
                    builder.AddAttribute(36, "class", "col-md-6");
                    builder.OpenElement(37, "div");
                    builder.AddAttribute(38, "class", "card h-100");

                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "card-header border-0 pt-4 pb-0");
                    builder.OpenElement(41, "h5");
                    builder.AddAttribute(42, "class", "card-title fw-bold mb-0");
                    builder.OpenElement(43, "i");
                    // The topic's icon classes get spacing and colour added. The i element has no
                    // content.
                    builder.AddAttribute(44, "class", topic.Icon + " me-2 text-primary");
                    builder.CloseElement();
                    // AddContent writes the title as encoded text, unlike the AddMarkupContent
                    // calls, so topic strings are never parsed as HTML.
                    builder.AddContent(45, topic.Title);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(46, "div");
                    builder.AddAttribute(47, "class", "card-body pt-3");

                    // A null Steps array means no numbered list. An empty array would still render
                    // an empty ol.
                    if (topic.Steps != null)
                    {
                        builder.OpenElement(48, "ol");
                        builder.AddAttribute(49, "class", "ps-3 mb-0");
                        foreach (string step in topic.Steps)
                        {
                            builder.OpenElement(50, "li");
                            builder.AddAttribute(51, "class", "mb-2");
                            builder.AddContent(52, step);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }

                    if (topic.Points != null)
                    {
                        builder.OpenElement(53, "ul");
                        // The top margin is added only when a numbered list sits above it, so a
                        // Points-only card starts flush under the header. Without Steps the class
                        // string just ends in a trailing space.
                        builder.AddAttribute(54, "class", "ps-3 mb-0 " + (topic.Steps != null ? "mt-3" : ""));
                        foreach (string point in topic.Points)
                        {
                            builder.OpenElement(55, "li");
                            builder.AddAttribute(56, "class", "mb-2");
                            builder.AddContent(57, point);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }

                    // Both null and empty warnings are skipped, so a blank warning never leaves an
                    // empty alert box.
                    if (!string.IsNullOrEmpty(topic.Warning))
                    {
                        builder.OpenElement(58, "div");
                        builder.AddAttribute(59, "class", "alert alert-warning py-2 px-3 mt-3 mb-0 fs-7");
                        builder.AddMarkupContent(60, "<i class=\"fa-solid fa-triangle-exclamation me-1\"></i>");
                        builder.AddContent(61, topic.Warning);
                        builder.CloseElement();
                    }

                    // These close the card body, the card and its col-md-6 wrapper, in reverse
                    // order of opening.
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Closes the group's inner row and then its column section.
                builder.CloseElement();
                builder.CloseElement();
            }

            // Any runs the filter a third time. An empty result can only come from a non-blank
            // query, because an empty query returns the whole non-empty Topics array.
            if (!Matches.Any())
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "col-12");
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "card");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "card-body text-center text-muted py-10");
                // HTML entities give curly quotes around the echoed query.
                builder.AddMarkupContent(68, "Nothing matched &ldquo;");
                // The user's query goes in as text content, so any angle brackets they typed are
                // shown as typed and are not rendered as markup.
                builder.AddContent(69, _query);
                builder.AddMarkupContent(70, "&rdquo;. Try a word that appears on the screen you are stuck on.");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the outer row opened at the start of the render.
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Passes the page title to the base class helper and awaits it within initialisation.
            await SetPageHeader("Help");
        }
    }
}
