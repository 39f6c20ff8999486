using GarmeTo.POS.Services.Interop;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GarmeTo.POS.Services;
using GarmeTo.POS.Shared;

namespace GarmeTo.POS.Pages
{
    public partial class PosMenu : CosmicMainLayoutPageComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// True when the open ticket is the one being built for a later date.
        /// Such an order is held for its date rather than sent to the kitchen.
        /// </summary>
        private bool _isFutureOrder => _ticket.HasValue
            && _ticket.Value.TicketId == _futureTicketId;

        /// <summary>
        /// Whether a size, crust, class or modifier button is the one that is
        /// currently picked.
        /// </summary>
        private bool IsSelected(InteropMenuInfo btn)
        {
            // A missing action type becomes empty, so it matches none of the four cases; a
            // non-numeric action is never selected.
            var actionType = (btn.ActionType ?? "").Trim().ToUpperInvariant();
            if (!int.TryParse(btn.MenuAction?.Trim(), out var actionNum)) return false;

            // Each number must be above zero, so a button whose action is 0 never lights up while
            // nothing of that kind is picked.
            return (actionType == "Z" && actionNum == _sizeNo && _sizeNo > 0)
                || (actionType == "B" && actionNum == _baseNo && _baseNo > 0)
                || (actionType == "C" && actionNum == _classNo && _classNo > 0)
                || (actionType == "F" && actionNum == _modifierNo && _modifierNo > 0);
        }

        /// <summary>
        /// Whether this button may be pressed, asking the manager if not.
        /// Legacy checks a button's security when it is tapped, and asks for
        /// an override if the operator cannot.
        /// </summary>
        private bool ButtonAllowed(InteropMenuInfo btn)
        {
            // The flag is set only by the approval callback just before it calls OnButtonClick
            // again, so the re-entered call passes here exactly once and the flag is cleared
            // before any other button is checked.
            if (_buttonApproved)
            {
                // The manager has just approved this button — let it through once
                _buttonApproved = false;
                return true;
            }

            // Type 1 needs a level only when Security is above zero; types 2 and 3 use the
            // operator's tender and void rights; every other type needs nothing.
            string? need = btn.SecurityType switch
            {
                1 => btn.Security > 0 && !Engine.HasSecurityLevel(btn.Security)
                        ? $"level:{btn.Security}" : null,
                2 => _canTender ? null : "can_tender",
                3 => _canVoid ? null : "can_void",
                _ => null
            };
            if (need is null) return true;

            // Only the "level:" prefix is tested, so any other need is worded as void or tender.
            var what = need.StartsWith("level:")
                ? $"{btn.Caption?.Trim()}: security level {btn.Security} needed"
                : $"{btn.Caption?.Trim()}: " + (need == "can_void" ? "void" : "tender") + " permission needed";
            // The button is refused now and run again from the callback once a manager approves;
            // ticket 0 stands for no open ticket and the amount is 0 because a button carries
            // none.
            AskApproval(need, what, _ticket?.TicketId ?? 0, 0, async () =>
            {
                // Set before the call so the re-run passes ButtonAllowed without asking a second
                // time.
                _buttonApproved = true;
                await OnButtonClick(btn);
                // Cleared after the action so the approval covers this one press and no later one.
                Engine.ClearApproval();
                StateHasChanged();
            });
            return false;
        }

        private async Task OnButtonClick(InteropMenuInfo btn)
        {
            // A refused button has already asked for approval and will be run again from there, so
            // nothing more happens here.
            if (!ButtonAllowed(btn)) return;

            var actionType = btn.ActionType?.Trim().ToUpper();
            var actionCode = btn.MenuAction?.Trim() ?? "";
            var isNumeric = int.TryParse(actionCode, out var actionNum);

            switch (actionType)
            {
                case "M": // Go to a sub-menu
                case "P": // Combo/print menu — navigate to the sub-menu
                case "S": // Size menu (in Cosmic these are all just menu navigations)
                    if (isNumeric)
                    {
                        // The current menu, title, size, crust, class and both captions are pushed
                        // so that going back can put them all back; the first button's MenuNo
                        // stands for the menu on screen, or 0 when it is empty.
                        _menuStack.Push((_buttons.Count > 0 ? _buttons[0].MenuNo : 0, _currentTitle, _sizeNo, _baseNo, _classNo, _sizeCaption, _baseCaption));
                        _currentTitle = btn.Caption ?? $"Menu {actionNum}";
                        LoadMenu(actionNum);
                    }
                    break;

                case "X": // Go back
                    GoBack();
                    break;

                case "E": // End a pizza already started, otherwise OK
                    // With an action code the button runs a legacy function; only a bare E
                    // finishes the pizza.
                    if (actionCode.Length > 0)
                        RunLegacyFunction(btn);
                    else
                        await EndPizza();
                    break;

                case "O": // Modifier function
                case "Y": // Print a check
                    RunLegacyFunction(btn);
                    break;

                case "I": // Add item directly to ticket
                    // A non-numeric action leaves actionNum at 0, which AddItemToTicket turns away
                    // as having no item number.
                    await AddItemToTicket(actionNum, btn.Caption);
                    break;

                case "D": // Add product to ticket
                    if (!isNumeric)
                    {
                        SetStatus($"{btn.Caption} has no product number.", "alert-warning");
                        break;
                    }
                    // While a pizza is being built, a product becomes a topping hung off the crust
                    // rather than a line of its own.
                    if (_pizzaMode) AddToppingToPizza(actionNum, btn.Caption);
                    else await AddProductToTicket(actionNum, btn.Caption);
                    break;

                case "Z": // Pick Size
                    if (!isNumeric)
                    {
                        SetStatus(btn.Caption ?? "", "alert-info");
                        break;
                    }
                    // The size is taken first so the rebuild works on the new size; if the rebuild
                    // fails the new size stays picked while the old pizza stays on the ticket.
                    _sizeNo = actionNum;
                    _sizeCaption = btn.Caption?.Trim();
                    // Rebuilding on a size with no pizza open starts one, so the summary shows
                    // when either way a pizza exists.
                    if (_pizzaMode && RebuildPizzaForNewSize())
                        SetStatus(PizzaSummary(), "alert-info");
                    else if (!_pizzaMode || _sizeNo == 0 || _baseNo == 0)
                        SetStatus($"Size: {_sizeCaption}", "alert-info");
                    break;

                case "B": // Pick Crust
                    if (!isNumeric)
                    {
                        SetStatus(btn.Caption ?? "", "alert-info");
                        break;
                    }
                    // A crust change goes through the same rebuild as a size change, since
                    // toppings are resolved against both.
                    _baseNo = actionNum;
                    _baseCaption = btn.Caption?.Trim();
                    if (_pizzaMode && RebuildPizzaForNewSize())
                        SetStatus(PizzaSummary(), "alert-info");
                    else if (!_pizzaMode || _sizeNo == 0 || _baseNo == 0)
                        SetStatus($"Crust: {_baseCaption}", "alert-info");
                    break;

                case "C": // Pick Class
                    if (!isNumeric)
                        break;
                    _classNo = actionNum;
                    SetStatus($"Class: {btn.Caption}", "alert-info");
                    break;

                case "H": // Set Occasion
                    // Occasion 0 or a non-number leaves the occasion as it was, though the status
                    // still names the button.
                    if (isNumeric && actionNum > 0)
                        _selectedOccasion = actionNum;
                    SetStatus($"Occasion set to {btn.Caption}", "alert-info");
                    break;

                case "Q": // Four For All — not implemented
                    SetStatus($"{btn.Caption}: Four For All quadrants are not implemented yet.", "alert-warning");
                    break;

                case "F": // Modifier — legacy 'F'
                    if (!isNumeric)
                    {
                        RunLegacyFunction(btn);
                        break;
                    }
                    // Selecting the same modifier again clears it
                    if (_modifierNo == actionNum)
                    {
                        ClearModifier();
                        SetStatus($"{btn.Caption} cleared — toppings go on the whole pizza.", "alert-info");
                    }
                    else
                    {
                        _modifierNo = actionNum;
                        _modifierCaption = btn.Caption?.Trim();
                        // The modifier is cleared after the next line is added, which is why the
                        // status says NEXT.
                        SetStatus($"{_modifierCaption}: applies to the NEXT topping only.", "alert-info");
                    }
                    break;

                default: // Other types — shown, not handled
                    SetStatus($"{btn.Caption}: {GetActionTypeLabel(actionType)}", "alert-info");
                    break;
            }
        }

        private async Task AddProductToTicket(int prodNo, string? caption)
        {
            if (!_engineAvailable)
            {
                SetStatus("Engine not initialized.", "alert-warning");
                return;
            }

            // A product has no menu item: the item is matched from the size and
            // crust that are currently set. When more than one matches, the
            // first is rung.
            var itemNo = Engine.ResolveItem(_classNo, _baseNo, _sizeNo, prodNo,
                out var matches);

            if (itemNo is null)
            {
                SetStatus($"{caption}: {Engine.GetLastError()}", "alert-warning");
                return;
            }

            await AddItemToTicket(itemNo.Value, caption);
            // Shown after AddItemToTicket, so this warning replaces its status message.
            if (matches > 1)
                SetStatus($"{caption}: {matches} items match this size and crust; " +
                          $"added the first (#{itemNo.Value}). Check the ticket.",
                    "alert-warning");
        }

        /// <summary>
        /// Puts the modifier back to the whole pizza. Clears what shows the
        /// reminder as well, so it cannot go on saying Next when the pizza
        /// is finished.
        /// </summary>
        private void ClearModifier()
        {
            _modifierNo = 0;
            _modifierCaption = null;
        }

        /// <summary>
        /// Every topping on the open pizza, and which side each hangs over, as
        /// it is on the ticket. Read because the whole pizza has to be built
        /// again when the size changes.
        /// </summary>
        private List<TicketTopping> ToppingsOnTicket()
        {
            var toppings = new List<TicketTopping>();
            // Line id 0 means no pizza is open, so there are no toppings to read.
            if (_pizzaLineId == 0) return toppings;

            foreach (var it in _ticketItems.Where(i => i.ItemParent == _pizzaLineId && i.Voided == 0))
            {
                var menuItem = Engine.GetMenuItem(it.ItemNumber);
                // A topping whose item can no longer be read is left out, and so is lost in a
                // rebuild.
                if (menuItem is null) continue;

                // The modifier's code tells which side the topping is on.
                var sideCode = 0;
                // With no modifier the side code stays 0, so whole-pizza toppings sort ahead of
                // sided ones.
                if (it.Modifier != 0)
                    Engine.GetModifier(it.Modifier, out _, out sideCode);

                toppings.Add(new TicketTopping(menuItem.Value.ProductNo, it.Modifier, sideCode));
            }
            return toppings;
        }

        /// <summary>How many toppings the open pizza has.</summary>
        private int PizzaToppingCount() => _pizzaLineId == 0 ? 0
            : _ticketItems.Count(i => i.ItemParent == _pizzaLineId && i.Voided == 0);

        /// <summary>
        /// Whether the line the toppings hang on is still on the ticket. A line
        /// that has gone has to be spotted before the next topping lands on an
        /// order that is no longer there.
        /// </summary>
        private bool PizzaLineStillThere()
        {
            if (_pizzaLineId == 0) return false;
            // A voided or removed crust line forgets the pizza, so the next topping starts a new
            // crust instead of hanging off a line that is gone.
            if (_ticketItems.Any(i => i.ItemId == _pizzaLineId && i.Voided == 0)) return true;
            _pizzaLineId = 0;
            return false;
        }

        /// <summary>
        /// Puts the crust line on the ticket if there is not one yet: there is
        /// no such thing as toppings without a crust.
        /// </summary>
        private bool EnsurePizzaLine()
        {
            // Both a size and a crust are needed to resolve a crust line.
            if (_sizeNo == 0 || _baseNo == 0) return false;
            if (PizzaLineStillThere()) return true;

            // The crust is resolved before any ticket is created, so a failed match leaves no
            // empty ticket behind.
            var crustItemNo = Engine.ResolvePizzaBase(_classNo, _baseNo, _sizeNo, out var matches);
            if (crustItemNo is null)
            {
                SetStatus($"No crust for {_sizeCaption} {_baseCaption}: {Engine.GetLastError()}",
                    "alert-warning");
                return false;
            }

            if (_ticket is null)
            {
                var created = Engine.CreateTicket(_selectedOccasion);
                if (created is null) { SetStatus("Failed to create ticket.", "alert-danger"); return false; }
                _ticket = created;
            }

            // Modifier 0 and no parent: the crust is a top-level line and so takes the current
            // course and seat.
            var line = AddLine(crustItemNo.Value, 0);
            if (line is null)
            {
                SetStatus($"Failed to add the crust: {Engine.GetLastError()}", "alert-danger");
                return false;
            }
            // Recorded before the refresh so PizzaLineStillThere finds the new line in the
            // refreshed items.
            _pizzaLineId = line.Value.ItemId;
            RefreshTicketState();

            if (matches > 1)
                SetStatus($"{matches} crusts matched {_sizeCaption} {_baseCaption}; " +
                          $"took #{crustItemNo.Value}.", "alert-warning");
            return true;
        }

        /// <summary>
        /// Adds an open topping to the pizza being built: an item of its own on
        /// the ticket, hung off the crust line, with whatever modifier is
        /// picked.
        /// </summary>
        private void AddToppingToPizza(int prodNo, string? caption)
        {
            if (!_engineAvailable)
            {
                SetStatus("Engine not initialized.", "alert-warning");
                return;
            }
            if (_sizeNo == 0 || _baseNo == 0)
            {
                SetStatus("Choose a size and a crust before adding toppings.", "alert-warning");
                return;
            }

            var itemNo = Engine.ResolveItem(_classNo, _baseNo, _sizeNo, prodNo, out var matches);
            if (itemNo is null)
            {
                SetStatus($"{caption}: {Engine.GetLastError()}", "alert-warning");
                return;
            }
            if (!EnsurePizzaLine()) return;

            // Kept before ClearModifier wipes it, so the status can still name the side this
            // topping went on.
            var toppingMode = _modifierCaption; // what to say this one is for
            // The topping takes the picked modifier and hangs off the crust, which EnsurePizzaLine
            // has just made sure exists.
            var topping = AddLine(itemNo.Value, _modifierNo, _pizzaLineId);
            // Cleared even when the add fails, so a failed topping does not carry its side over to
            // the next one.
            ClearModifier(); // the next time is for the whole pizza

            if (topping is null)
            {
                SetStatus($"{caption}: {Engine.GetLastError()}", "alert-danger");
                return;
            }
            RefreshTicketState();

            // The pizza's total carries the toppings — say what this one came
            // to, so a price the operator did not see comes as no surprise.
            var cost = topping.Value.SubTotal.ToString("C");
            SetStatus(toppingMode is null
                ? $"{caption} — {cost}"
                : $"{caption} ({toppingMode}) — {cost}", "alert-info");

            // This replaces the price message above whenever more than one item matched.
            if (matches > 1)
                SetStatus($"{caption}: {matches} items match this size and crust; " +
                          $"took the first (#{itemNo.Value}).", "alert-warning");
        }

        /// <summary>
        /// Builds the pizza again on the size that is now picked, keeping every
        /// topping. A topping is an item of its own tied to a crust on that
        /// size, and a crust is not the same product on two sizes, so changing
        /// the size on an open pizza has to take the pizza back off the ticket
        /// and put it on again. Returns false if it could not be built on the
        /// new size, which leaves the old pizza in place rather than nothing.
        /// </summary>
        private bool RebuildPizzaForNewSize()
        {
            if (_sizeNo == 0 || _baseNo == 0) return false;
            // With no open pizza there is nothing to carry over, so a new crust is simply started
            // on the new size.
            if (!PizzaLineStillThere()) return EnsurePizzaLine();

            // The toppings are read before the crust goes, while they still hang off it on the
            // ticket.
            var wanted = ToppingsOnTicket();
            // FirstOrDefault of a struct gives ItemId 0 when the line is missing, and then nothing
            // is removed.
            var oldLine = _ticketItems.FirstOrDefault(i => i.ItemId == _pizzaLineId);

            if (Engine.ResolvePizzaBase(_classNo, _baseNo, _sizeNo, out _) is null)
            {
                SetStatus($"No crust for {_sizeCaption} {_baseCaption}: {Engine.GetLastError()}",
                    "alert-warning");
                return false;
            }

            // Taken off whole, not voided — the pizza is still being built.
            if (oldLine.ItemId != 0 && !Engine.RemoveItem(_ticket!.Value.TicketId, oldLine.Sequence))
            {
                SetStatus($"Size not changed: {Engine.GetLastError()}", "alert-warning");
                return false;
            }
            // Reset so EnsurePizzaLine makes a fresh crust rather than reusing the id of the one
            // removed.
            _pizzaLineId = 0;
            RefreshTicketState();
            // If the new crust cannot be added, the old pizza is already off the ticket and its
            // toppings are not put back.
            if (!EnsurePizzaLine()) return false;

            // Side A before side B: the two sides of one are then on next to
            // each other.
            var dropped = 0;
            foreach (var t in wanted.OrderBy(t => t.SideCode))
            {
                // Each topping is resolved again, because its item differs between sizes and
                // crusts.
                var itemNo = Engine.ResolveItem(_classNo, _baseNo, _sizeNo, t.ProdNo, out _);
                // A topping that cannot be resolved or added is counted and skipped; the rest
                // still go on.
                if (itemNo is null || AddLine(itemNo.Value, t.Modifier, _pizzaLineId) is null)
                    dropped++;
            }
            RefreshTicketState();

            if (dropped > 0)
                SetStatus($"{dropped} topping(s) are not available on {_sizeCaption} {_baseCaption} and were dropped.",
                    "alert-warning");
            // True even when toppings were dropped, since a pizza does exist on the new size.
            return true;
        }

        private string PizzaSummary()
        {
            var name = $"{_sizeCaption} {_baseCaption}".Trim();
            if (_pizzaLineId == 0) return name;

            // The crust line and all its toppings, voided ones included, make up the total shown.
            var pizzaLines = _ticketItems.Where(i => i.ItemId == _pizzaLineId || i.ItemParent == _pizzaLineId);
            var total = pizzaLines.Sum(i => i.SubTotal);
            var n = PizzaToppingCount();
            return n == 0 ? $"{name} — {total.ToString("C")}"
                          : $"{name} + {n} topping{(n == 1 ? "" : "s")} — {total.ToString("C")}";
        }

        /// <summary>
        /// Finishes the pizza being built. The ticket stays open for the rest
        /// of the order, and the open toppings go, so the next size and crust
        /// start a pizza of their own.
        /// </summary>
        private async Task EndPizza()
        {
            if (!_engineAvailable)
            {
                SetStatus("Engine not initialized.", "alert-warning");
                return;
            }
            // With neither size nor crust picked there is no pizza, and E acts as a way back.
            if (_sizeNo == 0 && _baseNo == 0) { GoBack(); return; }
            if (_pizzaLineId == 0)
            {
                SetStatus("A pizza needs a size and a crust.", "alert-warning");
                return;
            }

            var made = $"{_sizeCaption} {_baseCaption}";
            // Counted before ClearPizza resets the line id, after which the count would be 0.
            var toppings = PizzaToppingCount();
            ClearPizza();
            ClearBuilderQuiet();
            RefreshTicketState();
            SetStatus($"{made} with {toppings} topping{(toppings == 1 ? "" : "s")} finished.",
                "alert-success");
            await Task.CompletedTask;
        }

        private void ClearPizza()
        {
            _pizzaLineId = 0;
            ClearModifier();
        }

        private async Task AddItemToTicket(int itemNo, string? caption)
        {
            if (!_engineAvailable)
            {
                SetStatus("Engine not initialized.", "alert-warning");
                return;
            }
            if (itemNo <= 0)
            {
                SetStatus($"{caption} has no item number.", "alert-warning");
                return;
            }

            if (_ticket is null)
            {
                var ticket = Engine.CreateTicket(_selectedOccasion);
                if (ticket is null)
                {
                    SetStatus($"Failed to create ticket. Native={Engine.IsNativeMode}, Available={Engine.IsAvailable}, DbPath={Engine.DbPath}", "alert-danger");
                    return;
                }
                _ticket = ticket;
            }

            // The modifier is copied before ClearModifier, so the confirmation below can still
            // show it.
            var modifiedWith = _modifierNo;
            var modifierCaption = _modifierCaption;
            var added = AddLine(itemNo, modifiedWith);
            if (added is null)
            {
                var err = Engine.GetLastError();
                SetStatus($"Failed to add item #{itemNo}. Error: {err}", "alert-danger");
                return;
            }
            // A failed add leaves the modifier picked so the operator can try again.
            ClearModifier();
            RefreshTicketState();

            // A modified item is confirmed; a plain one clears the status.
            if (modifiedWith != 0)
                SetStatus($"{modifierCaption}: {caption} — qty {added.Value.Quantity:0.##}, " +
                          $"{added.Value.SubTotal.ToString("C")}", "alert-info");
            else
                _statusMessage = null;
        }


        private void RemoveItem(InteropItemInfo item)
        {
            if (_ticket is null || !_engineAvailable) return;
            if (!Engine.RemoveItem(_ticket.Value.TicketId, item.Sequence))
                SetStatus(Engine.GetLastError(), "alert-warning");
            RefreshTicketState();
        }


        /// <summary>
        /// Every new line is put on the seat that is being rung and on the
        /// course that is being ordered, so the printed check lines up with
        /// the plate. A topping carries no course of its own: it comes out
        /// with the pizza it is on.
        /// </summary>
        private InteropItemInfo? AddLine(int itemNo, int modifier, int parentItemId = 0)
        {
            var added = Engine.AddItemModified(_ticket!.Value.TicketId, itemNo,
                1, modifier, parentItemId);
            if (added is null) return null;
            var it = added.Value;

            // Only a top-level line gets the course; a course failure is warned about but the line
            // stays added.
            if (parentItemId <= 0 && CurrentCourse > 0
                && !Engine.SetItemCourse(it.ItemId, CurrentCourse))
                SetStatus($"{it.Description} was not put on course {CurrentCourse}: " +
                          Engine.GetLastError(), "alert-warning");

            // Seat 1 needs no update since new lines already go on seat 1.
            if (_seatNo <= 1) return added;
            if (!Engine.UpdateItem(it.TicketId, it.Sequence, it.Quantity, it.Modifier, _seatNo, it.Payer))
            {
                SetStatus($"{it.Description} went on seat 1, not seat {_seatNo}: " +
                          Engine.GetLastError(), "alert-warning");
                return added;
            }
            // The local copy is patched instead of re-read, so the caller sees the seat that was
            // set.
            it.SeatNumber = _seatNo;
            return it;
        }

        private void EndSeat()
        {
            _seatNo++;
            SetStatus($"Now ringing seat {_seatNo}.", "alert-info");
        }

        /// <summary>
        /// Sends what is due to the kitchen, saves the ticket, prints the
        /// receipt when that is turned on, and starts the next order. Held
        /// dishes are not sent.
        /// </summary>
        private async Task EndTable()
        {
            if (_ticket is null) return;

            var lines = _ticketItems.Where(i => i.Voided == 0).ToList();
            if (!lines.Any())
            {
                SetStatus("You must have at least one item on this ticket.", "alert-warning");
                return;
            }

            var ticketId = _ticket.Value.TicketId;
            var isFuture = _isFutureOrder;

            // How many dishes are about to go, said afterwards. Counted before
            // the sending and printing.
            var toSend = isFuture ? 0 : lines.Count(i => i.Voided == 0 && i.SentToKitchen == 0
                                                      && i.ItemParent <= 0 && !IsHeld(i));

            // Sent first while it is still open.
            var fired = false;
            string? sendProblem = null;
            // A future order is never sent; the status left by a failed send is kept for the
            // report before later steps overwrite it.
            if (!isFuture && DueCount > 0)
            {
                fired = await SendToKitchen();
                if (!fired) sendProblem = _statusMessage;
            }


            // Guests are counted off the seats.
            var seats = lines.Select(i => i.SeatNumber).DefaultIfEmpty(1).Max();
            if (seats > _ticket!.Value.GuestCount)
            {
                var t = _ticket.Value;
                t.GuestCount = seats;
                // If the re-read gives null, the ticket held before is kept.
                if (Engine.UpdateTicket(ticketId, t)) _ticket = Engine.GetTicket(ticketId) ?? _ticket;
            }

            // A failed save stops here, so the ticket stays open and nothing is reset; anything
            // already sent to the kitchen stays sent.
            if (!Engine.SaveTicket(ticketId))
            {
                SetStatus($"Not saved: {Engine.GetLastError()}", "alert-danger");
                return;
            }


            if (_printReceiptOnEndTable)
                await PrintReceipt();

            var problem = _lastPrintWarning;

            var report = new List<string>();
            // Only one kitchen outcome is reported, checked in this order.
            if (fired) report.Add($"{toSend} item{(toSend == 1 ? "" : "s")} sent to the kitchen");
            else if (isFuture) report.Add("held for its date, not sent to the kitchen");
            else if (toSend > 0) report.Add("NOT sent to the kitchen"
                                            + (string.IsNullOrWhiteSpace(sendProblem) ? "" : " (" + sendProblem + ")"));
            else report.Add("kitchen already has it");
            if (_printReceiptOnEndTable && problem is null) report.Add("receipt printed");
            if (seats > 1) report.Add($"{seats} seats");

            var held = _ticketItems.Count(i => i.ItemParent <= 0 && IsHeld(i));
            if (held > 0)
                report.Add($"{held} dish{(held == 1 ? "" : "es")} held for a later course");

            _seatNo = 1;
            // Read before HandleNextTicket replaces the open ticket.
            var number = _ticket.Value.TicketNumber;

            HandleNextTicket();

            var status = $"Ticket #{number} saved: {string.Join(", ", report)}. Ready for the next order.";
            if (problem is not null)
                SetStatus(status + " " + problem, "alert-warning");
            else
                SetStatus(status, !fired && toSend > 0 ? "alert-danger" : "alert-success");
        }

        // ---------- ticket operations ----------

        private void SaveTicket()
        {
            if (_ticket is null || !_engineAvailable) return;
            if (Engine.SaveTicket(_ticket.Value.TicketId))
                SetStatus("Ticket saved.", "alert-success");
            else
                SetStatus("Failed to save ticket.", "alert-danger");
        }

        private void VoidTicket()
        {
            if (_ticket is null || !_engineAvailable) return;

            // An operator needs void permission, else it is asked of a manager,
            // else the ticket is refused.
            if (!_canVoid && _approverId == 0)
            {
                AskApproval("can_void",
                    $"Void ticket #{_ticket.Value.TicketNumber} ({_ticket.Value.Total:C})",
                    _ticket.Value.TicketId, _ticket.Value.Total, VoidTicket);
                return;
            }

            // A reason is asked for before a ticket goes.
            _voidReasons = Engine.GetVoidReasons();
            // With no reasons, the default struct leaves the reason code at its default value.
            _selectedVoidReason = _voidReasons.FirstOrDefault().ReasonCode;
            _voidComment = "";
            _voidingTicket = true;
            _voidingItem = null;
            _showVoidReason = true;
        }

        private void NewTicket()
        {
            // A ticket with items is saved before it is dropped; one with none is not.
            if (_ticket is not null && _ticketItems.Any() && _engineAvailable)
                Engine.SaveTicket(_ticket.Value.TicketId);

            _ticket = null;
            _ticketItems = new List<InteropItemInfo>();
            _seatNo = 1;
            _statusMessage = null;

            if (_occasions.Any()) _selectedOccasion = _occasions.First().OccasionId;
        }

        private void ChangeOccasion(int occasionId)
        {
            if (_ticket is null || !_engineAvailable) return;
            var t = _ticket.Value;
            t.Occasion = occasionId;
            t.DeliveryTime = Engine.GetQuoteTime(occasionId);
            Engine.UpdateTicket(t.TicketId, t);
            // The ticket is re-read so the quote time the engine set is shown; a null read leaves
            // no open ticket.
            _ticket = Engine.GetTicket(t.TicketId);
            _showOccasionPicker = false;
        }

        private string GetOccasionName(int occasionId) =>
            _occasions.FirstOrDefault(o => o.OccasionId == occasionId).Description ?? $"#{occasionId}";

        // ---------- item operations ----------

        private void VoidItem(InteropItemInfo item)
        {
            if (_ticket is null || !_engineAvailable) return;

            // Voiding a dish is a void: operator or manager.
            if (!_canVoid && _approverId == 0)
            {
                AskApproval("can_void", $"Void item: {item.Description}",
                    _ticket.Value.TicketId, item.SubTotal, () => VoidItem(item));
                return;
            }

            // A reason is asked for before a dish is voided.
            _voidReasons = Engine.GetVoidReasons();
            _selectedVoidReason = _voidReasons.FirstOrDefault().ReasonCode;
            _voidComment = "";
            _voidingTicket = false;
            _voidingItem = item;
            _showVoidReason = true;
        }

        private void ConfirmVoid()
        {
            if (_ticket is null) return;
            // The current employee stands in for the approver when there is
            // none, so a void always carries a name.
            var emp = Engine.GetCurrentEmployee();
            // A manager approval is used once and then cleared, whether the void works or not.
            var approver = _approverId > 0 ? _approverId : (emp?.Id ?? 0);
            _approverId = 0; // consumed by this confirmation
            if (approver <= 0)
            {
                SetStatus("Sign in before voiding.", "alert-danger");
                _showVoidReason = false;
                return;
            }

            if (_voidingTicket)
            {
                if (Engine.VoidTicketWithReason(_ticket.Value.TicketId, _selectedVoidReason,
                        approver, _voidComment))
                {
                    _ticket = null;
                    _ticketItems = new List<InteropItemInfo>();
                    SetStatus("Ticket voided.", "alert-warning");
                }
                else
                {
                    var err = Engine.GetLastError();
                    // When a witness is needed, it is asked once more with the
                    // reason kept.
                    if (err.StartsWith("Witness needed", System.StringComparison.OrdinalIgnoreCase))
                    {
                        _showVoidReason = false;
                        AskApproval("can_void",
                            $"Witness: void ticket #{_ticket.Value.TicketNumber} ({_ticket.Value.Total:C}), opened by you",
                            _ticket.Value.TicketId, _ticket.Value.Total, ConfirmVoid);
                        return;
                    }
                    SetStatus($"Void failed: {err}", "alert-danger");
                }
            }
            else if (_voidingItem is not null)
            {
                if (Engine.VoidItemWithReason(_ticket.Value.TicketId, _voidingItem.Value.Sequence,
                        _selectedVoidReason, approver, _voidComment))
                    RefreshTicketState();
                else
                    SetStatus($"Void failed: {Engine.GetLastError()}", "alert-danger");
            }

            _showVoidReason = false;
        }


        private void OpenEditItem(InteropItemInfo item)
        {
            _editItem = item;
            _editQty = item.Quantity;
            _editSeat = item.SeatNumber;
            _editPayer = item.Payer;
            _editCourse = CourseOf(item);
            _showEditItem = true;
        }

        private void SaveEditItem()
        {
            if (_ticket is null || _editItem is null) return;
            Engine.UpdateItem(_ticket.Value.TicketId, _editItem.Value.Sequence,
                _editQty, _editItem.Value.Modifier, _editSeat, _editPayer);

            var it = _editItem.Value;
            // The course is changed only on an unsent top-level line with courses turned on;
            // toppings follow their pizza.
            if (_coursesEnabled && it.SentToKitchen == 0 && it.ItemParent <= 0)
            {
                // Kept within 0 to 9 whatever was typed in.
                var course = System.Math.Clamp(_editCourse, 0, 9);
                if (course != CourseOf(it) && !Engine.SetItemCourse(it.ItemId, course))
                    SetStatus("The course was not changed: " + Engine.GetLastError(),
                        "alert-warning");
            }

            _showEditItem = false;
            RefreshTicketState();
        }

        private void OpenSplit()
        {
            if (_ticket is null) return;
            _splitItems = Engine.GetTicketItems(_ticket.Value.TicketId);
            RefreshPayerTotals();
            _showSplit = true;
        }
    }
}
