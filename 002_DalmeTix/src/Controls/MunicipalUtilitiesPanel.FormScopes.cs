/*
 * Holds the state and event handlers behind the utilities panel's forms: assigning a tariff to a
 * customer, actions on bills, and a paged customer picker. CustomerTariffScope rebuilds a tariff
 * combo box from the tariffs that are valid in the chosen effective month. It switches between an
 * assignment panel and a tariff-creation panel, and on save it either saves the assignment or
 * writes a new tariff, reloads the tariffs and selects the new one. The bill scopes link up to the
 * panel through BillDocumentScope, BillScope and BillsScope, and pass each form the bill they
 * hold. Handler delegates are cached with ??= so the same instance is reused.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.UI;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private sealed partial class CustomerTariffScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel utilitiesPanel;
        public System.Action backToAssignmentAction;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.Customer customer;
        public System.Collections.Generic.List<DalmeTix.Controls.MunicipalUtilitiesPanel.Tariff> tariffs;
        public Microsoft.UI.Xaml.Controls.ComboBox tariffPicker;
        /// <summary>
        /// Month and year pickers for the effective month, which UtilityMonthValue turns into the
        /// DateOnly used for filtering, for tariffFrom and as the start month of a new tariff.
        /// </summary>
        public (Microsoft.UI.Xaml.Controls.ComboBox month, Microsoft.UI.Xaml.Controls.ComboBox year) effective;
        public Microsoft.UI.Xaml.Controls.StackPanel assignment;
        public Microsoft.UI.Xaml.Controls.StackPanel creation;
        /// <summary>
        /// Non-null only while the creation panel is open; SaveTariffOrAssignmentAsync uses it to
        /// choose between writing a new tariff and saving the assignment.
        /// </summary>
        public System.Func<object> newTariffFields;
        /// <summary>
        /// Request Guid sent with the tariff write; it is set when the creation panel opens and
        /// cleared by CloseCreation.
        /// </summary>
        public System.Nullable<System.Guid> request;
        public System.Func<System.Threading.Tasks.Task> saveAssignment;

        /// <summary>
        /// Rebuilds the picker for the current effective month. The item to select is, in order:
        /// the selectTariff argument, the Tag of the item selected now, or the customer's TariffId
        /// when nothing is selected.
        /// </summary>
        internal void FillTariffPicker(Guid? selectTariff = null)
        {
            DalmeTix.Controls.MunicipalUtilitiesPanel.TariffFilter filter = new DalmeTix.Controls.MunicipalUtilitiesPanel.TariffFilter();
            filter.owner = this;
            Guid? selected = selectTariff;
            if (!selected.HasValue)
            {
                // The "No tariff" item has no Tag, so when it is selected this yields null and the
                // picker stays on "No tariff" instead of going back to the customer's tariff.
                selected = this.tariffPicker.SelectedItem is ComboBoxItem current ? current.Tag as Guid? : this.customer.TariffId;
            }
            this.tariffPicker.Items.Clear();
            this.tariffPicker.Items.Add(new ComboBoxItem { Content = this.utilitiesPanel.T("Без тарифа", "No tariff") });
            filter.month = DalmeTix.Controls.MunicipalUtilitiesPanel.UtilityMonthValue(this.effective);
            // The filter runs before grouping, so a revision that starts later never hides an
            // earlier one. Example: a tariff with January and March revisions and a February
            // effective month lists only its January revision. For each Id the latest remaining
            // ValidFrom wins, and names are sorted case-insensitively in the current culture.
            foreach (Tariff tariff in this.tariffs.Where(filter.Matches).GroupBy(tariff => tariff.Id).Select(revisions => revisions.MaxBy(tariff => tariff.ValidFrom)!).OrderBy(tariff => tariff.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                ComboBoxItem item = new ComboBoxItem { Content = tariff.Name, Tag = tariff.Id };
                this.tariffPicker.Items.Add(item);
                if (selected == tariff.Id)
                    this.tariffPicker.SelectedItem = item;
            }
            // Index 0, "No tariff", is chosen only when no tariff was asked for; a requested Id
            // that is not listed does not fall back to it.
            if (selected.HasValue)
                return;
            this.tariffPicker.SelectedIndex = 0;
        }

        /// <summary>
        /// A month change rebuilds the list for the new effective month and keeps the current
        /// choice if it is still listed.
        /// </summary>
        internal void OnMonthChanged(object a, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs b)
        {
            this.FillTariffPicker();
        }

        internal void OnYearChanged(object a, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs b)
        {
            this.FillTariffPicker();
        }

        /// <summary>
        /// Writes tariffId, which is null for "No tariff", and tariffFrom. It throws
        /// FormatException when the picker has no selected item.
        /// </summary>
        internal void SetAssignmentFields(System.Collections.Generic.Dictionary<string, object> fields)
        {
            Microsoft.UI.Xaml.Controls.ComboBoxItem selectedItem = this.tariffPicker.SelectedItem as Microsoft.UI.Xaml.Controls.ComboBoxItem;
            if (selectedItem == null)
                throw new System.FormatException();
            fields["tariffId"] = selectedItem.Tag as Guid?;
            fields["tariffFrom"] = UtilityMonthValue(this.effective);
        }

        /// <summary>
        /// Clearing the children means the next open builds fresh fields. Resetting newTariffFields
        /// and request makes the next save an assignment save.
        /// </summary>
        internal void CloseCreation()
        {
            this.creation.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            this.creation.Children.Clear();
            this.assignment.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            this.newTariffFields = null;
            this.request = null;
            this.tariffPicker.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }

        /// <summary>
        /// Ignored while the panel is busy. TariffFields builds the inputs into the creation panel,
        /// starting from the customer's kind and the effective month, and returns the function that
        /// produces the payload.
        /// </summary>
        internal void OnAddTariffClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            if (this.utilitiesPanel.busy)
                return;
            this.newTariffFields = this.utilitiesPanel.TariffFields(this.creation, null, false, this.customer.Kind, UtilityMonthValue(this.effective));
            this.request = Guid.NewGuid();
            // The back-button delegate is created once and kept in backToAssignmentAction.
            ActionButton(this.creation, this.utilitiesPanel.T("Назад кон тарифата", "Back to assignment"), this.backToAssignmentAction ??= this.BackToAssignment);
            this.assignment.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            this.creation.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        /// <summary>
        /// Ignored while busy, so the form is not taken apart during a running save.
        /// </summary>
        internal void BackToAssignment()
        {
            if (this.utilitiesPanel.busy)
                return;
            this.CloseCreation();
        }

        /// <summary>
        /// Returns true after an assignment save and false after a tariff was created and the panel
        /// went back to assignment.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> SaveTariffOrAssignmentAsync()
        {
            DalmeTix.Controls.MunicipalUtilitiesPanel.TariffMatch created = new DalmeTix.Controls.MunicipalUtilitiesPanel.TariffMatch();
            if (this.newTariffFields == null)
            {
                await this.saveAssignment();
                return true;
            }
            // The same request Guid is sent on every save from one open creation form, and a new
            // one is made each time the form opens (see OnAddTariffClick).
            System.Text.Json.JsonElement result = await this.utilitiesPanel.workspace.WriteAsync("utilities.tariffs.save", this.newTariffFields(), this.utilitiesPanel.lifetime.Token, this.request);
            // The response must carry recordId as a Guid; TryGetGuid writes it straight into
            // created.id for the lookup below.
            if (!result.TryGetProperty("recordId", out System.Text.Json.JsonElement recordId) || !recordId.TryGetGuid(out created.id))
                throw new DalmeTix.Services.XNetApiException("invalid-response");
            // The shared list is cleared and refilled in place rather than replaced, so every
            // holder of this list sees the new tariffs.
            DalmeTix.Controls.MunicipalUtilitiesPanel.Tariff[] array = await this.utilitiesPanel.FetchTariffsAsync();
            this.tariffs.Clear();
            this.tariffs.AddRange(array);
            // The new tariff must be in the refetched list, or the response is treated as invalid.
            Tariff tariff = this.tariffs.FirstOrDefault(created.Matches) ?? throw new XNetApiException("invalid-response");
            // If the new tariff starts after the effective month, the filter would hide it, so the
            // month pickers move to its ValidFrom. Example: March of year FirstUtilityYear + 2
            // sets year index 2 and month index 2.
            if (tariff.ValidFrom > DalmeTix.Controls.MunicipalUtilitiesPanel.UtilityMonthValue(this.effective))
            {
                this.effective.year.SelectedIndex = tariff.ValidFrom.Year - FirstUtilityYear;
                this.effective.month.SelectedIndex = tariff.ValidFrom.Month - 1;
            }
            // FillTariffPicker runs before CloseCreation so that the picker is rebuilt with the new tariff selected.
            // Focus then returns to that picker.
            this.FillTariffPicker(created.id);
            this.CloseCreation();
            return false;
        }
    }

    /// <summary>
    /// Predicate for FillTariffPicker. It keeps tariffs of the owner's customer kind whose
    /// ValidFrom is on or before month, and it reads owner.customer each time it is called.
    /// </summary>
    private sealed class TariffFilter
    {
        public System.DateOnly month;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerTariffScope owner;

        internal bool Matches(DalmeTix.Controls.MunicipalUtilitiesPanel.Tariff tariff)
        {
            return tariff.Kind == this.owner.customer.Kind && tariff.ValidFrom <= this.month;
        }
    }

    /// <summary>
    /// Finds a tariff by Id. The id comes from the save response in SaveTariffOrAssignmentAsync.
    /// </summary>
    private sealed class TariffMatch
    {
        public System.Guid id;

        internal bool Matches(DalmeTix.Controls.MunicipalUtilitiesPanel.Tariff tariff)
        {
            return tariff.Id == this.id;
        }
    }

    /// <summary>
    /// Shared by every bill row. It holds the panel, the prepare button and the loaded ledger whose
    /// Deliveries the document view filters.
    /// </summary>
    private sealed class BillsScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel utilitiesPanel;
        public Microsoft.UI.Xaml.Controls.Button prepare;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.Ledger data;

        internal void OnPrepareClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            // The task is discarded; RunAsync runs Prepare with the prepare button.
            _ = this.utilitiesPanel.RunAsync(() => this.utilitiesPanel.Prepare(this.prepare));
        }
    }

    /// <summary>
    /// Ties one bill to its row. Its predicates pick the deliveries, payments and debt marks that
    /// carry this bill's Id, and its form builders pass the bill to the panel's form methods.
    /// </summary>
    private sealed class BillScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel.Bill bill;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.BillsScope billsScope;
        /// <summary>
        /// Cached DeliveryMatches delegate, filled the first time a document is opened.
        /// </summary>
        public System.Func<DalmeTix.Controls.MunicipalUtilitiesPanel.BillingDelivery, bool> deliveryFilter;

        internal bool DeliveryMatches(DalmeTix.Controls.MunicipalUtilitiesPanel.BillingDelivery delivery)
        {
            return delivery.BillId == this.bill.Id;
        }

        internal System.Func<System.Threading.Tasks.Task> DeliveryForm(Microsoft.UI.Xaml.Controls.StackPanel form)
        {
            return this.billsScope.utilitiesPanel.BillingDeliveryForm(form, this.bill);
        }

        internal System.Func<System.Threading.Tasks.Task> CreditForm(Microsoft.UI.Xaml.Controls.StackPanel form)
        {
            return this.billsScope.utilitiesPanel.BillingCreditForm(form, this.bill);
        }

        internal bool PaymentMatches(DalmeTix.Controls.MunicipalUtilitiesPanel.Payment payment)
        {
            return payment.BillId == this.bill.Id;
        }

        internal bool DebtMarkMatches(DalmeTix.Controls.MunicipalUtilitiesPanel.BillingDebtMark item)
        {
            return item.BillId == this.bill.Id;
        }

        /// <summary>
        /// Each discard form adds the bill name and gets its own request Guid, so repeated saves
        /// from one form send the same Guid.
        /// </summary>
        internal System.Func<System.Threading.Tasks.Task> DiscardForm(Microsoft.UI.Xaml.Controls.StackPanel form)
        {
            DalmeTix.Controls.MunicipalUtilitiesPanel.DiscardRequest discard = new DalmeTix.Controls.MunicipalUtilitiesPanel.DiscardRequest();
            discard.owner = this;
            form.Children.Add(Text(this.bill.Name, 14));
            discard.request = System.Guid.NewGuid();
            return discard.Save;
        }
    }

    private sealed class BillDocumentScope
    {
        public Microsoft.UI.Xaml.Controls.Button view;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.BillScope billScope;

        internal void OnOpenDocumentClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            // A null Deliveries list is treated as empty, so the document opens with no deliveries
            // instead of failing.
            this.billScope.billsScope.utilitiesPanel.ShowBillDocument(this.view, this.billScope.bill, (this.billScope.billsScope.data.Deliveries ?? []).Where(this.billScope.deliveryFilter ??= this.billScope.DeliveryMatches).ToArray());
        }
    }

    private sealed class DebtStatusScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel.BillingDebtMark mark;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.BillDocumentScope documentScope;

        /// <summary>
        /// Goes through the document and bill scopes to reach the panel and the bill, and passes
        /// the debt mark this row was built for.
        /// </summary>
        internal System.Func<System.Threading.Tasks.Task> DebtForm(Microsoft.UI.Xaml.Controls.StackPanel form)
        {
            return this.documentScope.billScope.billsScope.utilitiesPanel.BillingDebtForm(form, this.documentScope.billScope.bill, this.mark);
        }
    }

    private sealed class DiscardRequest
    {
        public System.Guid request;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.BillScope owner;

        internal System.Threading.Tasks.Task Save()
        {
            // Sends ledger.discard with only the bill Id and this form's request Guid.
            return this.owner.billsScope.utilitiesPanel.SaveAsync("ledger.discard", new { id = this.owner.bill.Id }, this.request);
        }
    }

    /// <summary>
    /// Carries the bill and panel for a payment row. It filters payments by bill Id and builds the
    /// record-payment form for the bill.
    /// </summary>
    private sealed class PaymentScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel.Bill bill;
        public DalmeTix.Controls.MunicipalUtilitiesPanel utilitiesPanel;

        internal bool PaymentMatches(DalmeTix.Controls.MunicipalUtilitiesPanel.Payment payment)
        {
            return payment.BillId == this.bill.Id;
        }

        internal System.Func<System.Threading.Tasks.Task> RecordPaymentForm(Microsoft.UI.Xaml.Controls.StackPanel form)
        {
            return this.utilitiesPanel.PaymentForm(form, this.bill);
        }
    }

    private sealed class CustomerPickerScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel utilitiesPanel;
        /// <summary>
        /// Builds save inputs for a customer into the given panel and returns the save function
        /// that CustomerChanged attaches to the Save button.
        /// </summary>
        public System.Func<Microsoft.UI.Xaml.Controls.StackPanel, DalmeTix.Controls.MunicipalUtilitiesPanel.Customer, System.Func<System.Threading.Tasks.Task>> create;
        public Microsoft.UI.Xaml.Controls.Button button;
        public System.Func<System.Threading.Tasks.Task> showPicker;

        /// <summary>
        /// async void because it is an event handler. The picker is built and shown through
        /// RunAsync, and the delegate is cached in showPicker.
        /// </summary>
        internal async void OnButtonClick(object a, Microsoft.UI.Xaml.RoutedEventArgs b)
        {
            await this.utilitiesPanel.RunAsync(this.showPicker ??= this.ShowPickerAsync);
        }

        /// <summary>
        /// Builds a new CustomerPicker and flyout on every click, so the search text, offset and
        /// query start over each time. The first page is loaded before the flyout opens.
        /// </summary>
        internal async System.Threading.Tasks.Task ShowPickerAsync()
        {
            DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPicker customerPicker = new DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPicker();
            customerPicker.buttonScope = this;
            Microsoft.UI.Xaml.Controls.StackPanel element = new Microsoft.UI.Xaml.Controls.StackPanel();
            element.Spacing = 8;
            element.Width = 360;
            customerPicker.popup = new Microsoft.UI.Xaml.Controls.Flyout()
            {
                Content = new ScrollViewer()
                {
                    Content = element,
                    MaxHeight = 520
                }
            };
            customerPicker.search = DalmeTix.Controls.MunicipalUtilitiesPanel.Field(element, this.utilitiesPanel.T("Име, адреса или водомер", "Name, address or meter"), 120);
            customerPicker.picker = new Microsoft.UI.Xaml.Controls.ComboBox()
            {
                Header = this.utilitiesPanel.T("Корисник", "Customer"),
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
            };
            customerPicker.fields = new Microsoft.UI.Xaml.Controls.StackPanel()
            {
                Spacing = 8
            };
            customerPicker.feedback = DalmeTix.Controls.MunicipalUtilitiesPanel.Text("", 14);
            // The first page starts at offset 0 with a null query.
            customerPicker.offset = 0;
            customerPicker.hasMore = false;
            customerPicker.query = null;
            Microsoft.UI.Xaml.Controls.StackPanel panel = new Microsoft.UI.Xaml.Controls.StackPanel();
            panel.Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
            panel.Spacing = 4;
            ActionButton(panel, this.utilitiesPanel.T("Пребарај", "Search"), customerPicker.Search);
            ActionButton(panel, this.utilitiesPanel.T("Претходни", "Previous"), customerPicker.ShowPrevious);
            ActionButton(panel, this.utilitiesPanel.T("Следни", "Next"), customerPicker.ShowNext);
            element.Children.Add(panel);
            element.Children.Add(customerPicker.picker);
            element.Children.Add(customerPicker.fields);
            element.Children.Add(customerPicker.feedback);
            // Subscribed after the items are in place; every later selection change rebuilds the
            // form under the picker.
            customerPicker.picker.SelectionChanged += customerPicker.CustomerChanged;
            await customerPicker.LoadPageAsync();
            // The flyout is not shown once the panel's lifetime token is cancelled.
            if (!this.utilitiesPanel.lifetime.IsCancellationRequested)
                customerPicker.popup.ShowAt(this.button);
        }
    }

    private sealed class CustomerSaveScope
    {
        public DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPicker customerPicker;
        public System.Func<System.Threading.Tasks.Task> save;

        /// <summary>
        /// Saves through RunAsync with the picker's feedback line; the picker closes after a save.
        /// </summary>
        internal void SaveAndClose()
        {
            // Hide runs only after save completes. If save throws, the flyout stays open, and
            // RunAsync is given the picker's feedback line.
            _ = this.customerPicker.buttonScope.utilitiesPanel.RunAsync(async () =>
            {
                await this.save();
                this.customerPicker.popup.Hide();
            }, this.customerPicker.feedback);
        }
    }

    private sealed partial class CustomerPicker
    {
        /// <summary>
        /// Loads the page of customers at offset for the query; a customer's Tag is the record
        /// the form is built for.
        /// </summary>
        internal async System.Threading.Tasks.Task LoadPageAsync()
        {
            // Replaces all picker items with the page at offset for query. hasMore decides whether
            // Next does anything.
            DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPage page = await this.buttonScope.utilitiesPanel.FetchCustomerPageAsync(this.offset, this.query);
            this.hasMore = page.HasMore;
            this.picker.Items.Clear();
            foreach (DalmeTix.Controls.MunicipalUtilitiesPanel.Customer customer in page.Rows)
                this.picker.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = $"{customer.Name} · {customer.Settlement} {customer.Address}", Tag = customer });
            // An empty page shows a message; any other page clears the feedback.
            this.feedback.Text = page.Rows.Length == 0 ? this.buttonScope.utilitiesPanel.T("Нема корисници за прикажување.", "There are no customers to display.") : "";
        }

        /// <summary>
        /// The SearchAsync delegate is cached in searchAction.
        /// </summary>
        internal void Search() => _ = this.buttonScope.utilitiesPanel.RunAsync(this.searchAction ??= this.SearchAsync, this.feedback);

        /// <summary>Previous stops at the first page and Next at the last one.</summary>
        internal void ShowPrevious()
        {
            if (this.offset > 0) _ = this.buttonScope.utilitiesPanel.RunAsync(this.previousAction ??= this.ShowPreviousAsync, this.feedback);
        }

        internal void ShowNext()
        {
            if (this.hasMore) _ = this.buttonScope.utilitiesPanel.RunAsync(this.nextAction ??= this.ShowNextAsync, this.feedback);
        }

        /// <summary>
        /// Row offset of the page shown, moved in steps of CustomerPageSize; ShowPrevious keeps it
        /// from going below zero.
        /// </summary>
        public int offset;
        /// <summary>
        /// Trimmed search text, or null when the box is empty or only whitespace.
        /// </summary>
        public string query;
        public bool hasMore;
        public Microsoft.UI.Xaml.Controls.ComboBox picker;
        public Microsoft.UI.Xaml.Controls.StackPanel fields;
        public Microsoft.UI.Xaml.Controls.TextBox search;
        public Microsoft.UI.Xaml.Controls.TextBlock feedback;
        public Microsoft.UI.Xaml.Controls.Flyout popup;
        public DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPickerScope buttonScope;
        public System.Func<System.Threading.Tasks.Task> searchAction;
        public System.Func<System.Threading.Tasks.Task> previousAction;
        public System.Func<System.Threading.Tasks.Task> nextAction;

        internal async System.Threading.Tasks.Task SearchAsync()
        {
            this.offset = 0;
            // Search always restarts at the first page.
            this.query = string.IsNullOrWhiteSpace(this.search.Text) ? null : this.search.Text.Trim();
            await this.LoadPageAsync();
        }

        internal async System.Threading.Tasks.Task ShowPreviousAsync()
        {
            // Previous and Next move by one CustomerPageSize and reload with the current query.
            // A failed load puts the offset back to the page still shown.
            this.offset -= DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPageSize;
            try { await this.LoadPageAsync(); } catch { this.offset += DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPageSize; throw; }
        }

        internal async System.Threading.Tasks.Task ShowNextAsync()
        {
            this.offset += DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPageSize;
            try { await this.LoadPageAsync(); } catch { this.offset -= DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerPageSize; throw; }
        }

        /// <summary>
        /// Clears the form first, so a selection that is not a customer, such as an empty one after
        /// a reload, leaves no stale fields. For a customer it builds the fields with create and
        /// adds a Save button bound to a new CustomerSaveScope.
        /// </summary>
        internal void CustomerChanged(object a, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs b)
        {
            this.fields.Children.Clear();
            object tag = (this.picker.SelectedItem as ComboBoxItem)?.Tag;
            DalmeTix.Controls.MunicipalUtilitiesPanel.Customer customer = tag as DalmeTix.Controls.MunicipalUtilitiesPanel.Customer;
            if (customer == null)
                return;
            DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerSaveScope saveScope = new DalmeTix.Controls.MunicipalUtilitiesPanel.CustomerSaveScope();
            saveScope.customerPicker = this;
            saveScope.save = this.buttonScope.create(this.fields, customer);
            ActionButton(this.fields, this.buttonScope.utilitiesPanel.T("Зачувај", "Save"), saveScope.SaveAndClose);
        }
    }
}
