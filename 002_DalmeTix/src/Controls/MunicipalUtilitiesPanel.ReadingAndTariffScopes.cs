/*
 * These are the per-form state holders of MunicipalUtilitiesPanel. Each one keeps the controls and
 * values for a single flyout or form, and its methods are wired as that form's handlers.
 * ReadingFlyoutScope loads the reading context for one customer and month into its controls. It
 * then saves a changed value, hides the flyout and passes the value to a callback.
 * BillingRuleFormScope and TariffFormScope show or hide fields from combo box and checkbox state,
 * and that visibility decides which fields are required or sent in the payload they build. The
 * tariff and billing-rule scopes link back through group.owner to the panel, whose form factories
 * they call.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using DalmeTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalUtilitiesPanel
{
    private sealed partial class ReadingFlyoutScope
    {
        public MunicipalUtilitiesPanel utilitiesPanel;
        /// <summary>
        /// Set by LoadContext before the read starts and checked when the reply arrives; while
        /// false, the reply is dropped without touching any control.
        /// </summary>
        public bool open;
        /// <summary>
        /// Created once through ??= on first use, so every later call hands RunAsync the same
        /// delegate instance.
        /// </summary>
        public Func<Task> readContextAction;
        public Func<Task> saveAction;
        public Action evaluate;
        public Customer customer;
        public DateOnly month;
        /// <summary>
        /// Stays null until ReadContextAsync succeeds. SubmitAsync returns early while it is null,
        /// which is what lets WriteReadingAsync dereference it without a check.
        /// </summary>
        public ReadingContext? context;
        public CultureInfo culture;
        public TextBlock previous;
        public TextBlock rateLabel;
        public TextBox input;
        public TextBlock feedback;
        public Button save;
        public Flyout flyout;
        /// <summary>
        /// Receives the saved value after the flyout is hidden, including when no write was needed.
        /// </summary>
        public Action<decimal> saved;
        /// <summary>
        /// Works with requestId so that retrying the same value reuses one id. For example,
        /// entering 12 gives id A; if that fails and 12 is retried, A is sent again; switching to
        /// 13 makes a new id B.
        /// </summary>
        public decimal? attemptedValue;
        public Guid requestId;

        internal async void LoadContext()
        {
            // open is set before loading so that ReadContextAsync can tell whether the flyout is still open when
            // the reply arrives.
            open = true;
            // The delegate runs through the panel's RunAsync, with the feedback block passed
            // along.
            await utilitiesPanel.RunAsync(readContextAction ??= ReadContextAsync, feedback);
        }

        internal async Task ReadContextAsync()
        {
            // The context is keyed by entry, kind, meter number and month, and the read is tied to
            // the panel's lifetime token.
            JsonElement result = await utilitiesPanel.workspace.ReadAsync("utilities.ledger.reading.context", utilitiesPanel.lifetime.Token, new
            {
                entryId = customer.EntryId,
                kind = customer.Kind,
                meterNumber = customer.MeterNumber,
                month = month
            });
            // A late reply after the flyout closed or the panel's lifetime ended must not write
            // into controls.
            if (!open || utilitiesPanel.lifetime.IsCancellationRequested)
            {
                return;
            }
            // A JSON null deserializes to null and is turned into an invalid-response error
            // instead of a null context.
            context = JsonSerializer.Deserialize<ReadingContext>(result, StructureWorkspace.Json) ?? throw new XNetApiException("invalid-response");
            // The previous value is shown with up to two decimals. For example, 123.4 becomes
            // "123.4 m³ · " followed by the short date; a missing date leaves the text after the
            // separator empty.
            previous.Text = (context.PreviousValue is decimal previousValue) ? string.Concat(previousValue.ToString("0.##", culture), " m³ · ", context.PreviousDay?.ToString("d", culture)) : utilitiesPanel.T("Нема читање", "No reading");
            // The rate is shown with two to six decimals, so 45.5 becomes "45.50" and 45.123456
            // keeps all six digits.
            rateLabel.Text = (context.WaterRate is decimal waterRate) ? $"{context.TariffName} · {waterRate.ToString("0.00####", culture)} {utilitiesPanel.T("ден/m³", "MKD/m³")}" : utilitiesPanel.T("Нема важечка цена за вода со водомер.", "No effective metered-water rate.");
            // An existing reading for the month is prefilled; otherwise the box starts empty.
            input.Text = context.Current?.Value.ToString("0.##", culture) ?? "";
            // The input stays usable only once context exists. evaluate then runs on the filled
            // text, and the whole text is selected so that typing replaces it.
            input.IsEnabled = true;
            evaluate();
            input.Focus(FocusState.Programmatic);
            input.SelectAll();
        }

        internal async Task WriteReadingAsync()
        {
            // Text that TryReadingAmount rejects becomes an error code rather than a partial save.
            if (!TryReadingAmount(input.Text, out decimal value))
            {
                throw new XNetApiException("dalmetix-utility-reading-value");
            }
            Reading current = context.Current;
            // No write is sent when the value equals the current reading, yet the flyout still
            // closes and saved still runs.
            if (current == null || current.Value != value)
            {
                if (attemptedValue != value)
                {
                    attemptedValue = value;
                    requestId = Guid.NewGuid();
                }
                // replacingId and replacingVersion name the reading being replaced; the version is
                // 0 when the month has no reading yet.
                JsonElement response = await utilitiesPanel.workspace.WriteAsync("utilities.ledger.reading.save", new
                {
                    entryId = customer.EntryId,
                    kind = customer.Kind,
                    meterNumber = customer.MeterNumber,
                    month = month,
                    value = value,
                    replacingId = current?.Id,
                    replacingVersion = current?.Version ?? 0L
                }, utilitiesPanel.lifetime.Token, requestId);
                ReadingReceipt readingReceipt = response.Deserialize<ReadingReceipt>(StructureWorkspace.Json);
                // A receipt with an empty record id or a version of zero or less is treated as a
                // failed save, so the flyout stays open.
                if (readingReceipt == null || readingReceipt.RecordId == Guid.Empty || readingReceipt.Version <= 0L)
                {
                    throw new XNetApiException("invalid-response");
                }
            }
            // After the panel's lifetime ends, the flyout and callback are left alone even if the
            // save went through.
            if (utilitiesPanel.lifetime.IsCancellationRequested)
            {
                return;
            }
            flyout.Hide();
            saved(value);
        }

        internal async Task SubmitAsync()
        {
            // Submitting is ignored until the context has loaded and while the save button is
            // disabled.
            if (context == null || !save.IsEnabled)
            {
                return;
            }
            await utilitiesPanel.RunAsync(saveAction ??= WriteReadingAsync, feedback);
        }
    }

    /// <summary>
    /// Holds the controls of the new-billing-rule form. Every change handler below only recomputes
    /// visibility, and Save reads that visibility to decide which fields it requires.
    /// </summary>
    private sealed class BillingRuleFormScope
    {
        internal void OnServiceChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateVisibility();
        }

        internal void OnVatChecked(object sender, RoutedEventArgs e)
        {
            this.UpdateVisibility();
        }

        internal void OnVatUnchecked(object sender, RoutedEventArgs e)
        {
            this.UpdateVisibility();
        }

        internal void OnFeeChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateVisibility();
        }

        internal Task Save()
        {
            int value;
            // NumberStyles.None accepts digits only, so "30" passes, while "-1", "+5", " 30" and
            // "1,000" raise FormatException.
            if (!int.TryParse(MunicipalUtilitiesPanel.Required(this.paymentDays), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException();
            }
            // The fee mode is read only when the waste section is shown and an item is selected.
            string feeMode = (this.waste.Visibility == Visibility.Visible && this.fee.SelectedIndex >= 0) ? MunicipalUtilitiesPanel.SelectedMode(this.fee) : null;
            // A visible waste section with no fee selection is rejected before anything is sent.
            if (this.waste.Visibility == Visibility.Visible && feeMode == null)
            {
                throw new FormatException();
            }
            // Water and waste acts are required only while their sections are visible; otherwise
            // null is sent for them.
            return this.owner.SaveAsync("ledger.billing.rule.create", new
            {
                tariffId = this.tariff.Id,
                tariffRevision = this.tariff.Revision,
                from = MunicipalUtilitiesPanel.DateValue(this.from),
                through = MunicipalUtilitiesPanel.DateValue(this.through),
                service = MunicipalUtilitiesPanel.SelectedMode(this.service),
                issuerName = MunicipalUtilitiesPanel.Required(this.issuerName),
                issuerAddress = MunicipalUtilitiesPanel.Required(this.issuerAddress),
                taxNumber = MunicipalUtilitiesPanel.Required(this.taxNumber),
                account = MunicipalUtilitiesPanel.Required(this.account),
                complaints = MunicipalUtilitiesPanel.Required(this.complaints),
                authority = MunicipalUtilitiesPanel.Required(this.authority),
                signatory = MunicipalUtilitiesPanel.Required(this.signatory),
                paymentDays = value,
                includesTax = this.vat.IsChecked == true,
                waterAct = ((this.water.Visibility == Visibility.Visible) ? MunicipalUtilitiesPanel.Required(this.waterAct) : null),
                wasteAct = ((this.waste.Visibility == Visibility.Visible) ? MunicipalUtilitiesPanel.Required(this.wasteAct) : null),
                flatWaterBasis = MunicipalUtilitiesPanel.BillingOptionalText(this.flatWaterBasis),
                flatDays = MunicipalUtilitiesPanel.BillingOptionalAmount(this.flatDays),
                sewerRate = MunicipalUtilitiesPanel.BillingOptionalAmount(this.sewerRate),
                sewerAct = MunicipalUtilitiesPanel.BillingOptionalText(this.sewerAct),
                treatmentRate = MunicipalUtilitiesPanel.BillingOptionalAmount(this.treatmentRate),
                treatmentAct = MunicipalUtilitiesPanel.BillingOptionalText(this.treatmentAct),
                waterVat = MunicipalUtilitiesPanel.VisiblePrice(this.waterVat),
                wasteVat = MunicipalUtilitiesPanel.VisiblePrice(this.wasteVat),
                feeMode = feeMode,
                feeVat = MunicipalUtilitiesPanel.VisiblePrice(this.feeVat),
                useFee = MunicipalUtilitiesPanel.BillingOptionalAmount(this.useFee),
                dischargeFee = MunicipalUtilitiesPanel.BillingOptionalAmount(this.dischargeFee),
                waterFeeAct = MunicipalUtilitiesPanel.BillingOptionalText(this.waterFeeAct)
            }, this.request);
        }

        internal void UpdateVisibility()
        {
            // A service of "waste" hides the water section and "water" hides the waste section;
            // any other mode shows both.
            this.water.Visibility = ((MunicipalUtilitiesPanel.SelectedMode(this.service) == "waste") ? Visibility.Collapsed : Visibility.Visible);
            this.waste.Visibility = ((MunicipalUtilitiesPanel.SelectedMode(this.service) == "water") ? Visibility.Collapsed : Visibility.Visible);
            // IsChecked is nullable, so an indeterminate checkbox counts as unchecked and hides
            // both VAT fields.
            this.waterVat.Visibility = (this.wasteVat.Visibility = ((this.vat.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed));
            // The fee VAT field needs three things: VAT checked, a fee selected, and a fee mode
            // other than "none".
            this.feeVat.Visibility = (((this.vat.IsChecked == true) && this.fee.SelectedIndex >= 0 && MunicipalUtilitiesPanel.SelectedMode(this.fee) != "none") ? Visibility.Visible : Visibility.Collapsed);
        }

        public TextBox paymentDays;

        public StackPanel waste;

        public ComboBox fee;

        public MunicipalUtilitiesPanel owner;

        public MunicipalUtilitiesPanel.Tariff tariff;

        public CalendarDatePicker from;

        public CalendarDatePicker through;

        public ComboBox service;

        public TextBox issuerName;

        public TextBox issuerAddress;

        public TextBox taxNumber;

        public TextBox account;

        public TextBox complaints;

        public TextBox authority;

        public TextBox signatory;

        public CheckBox vat;

        public StackPanel water;

        public TextBox waterAct;

        public TextBox wasteAct;

        public TextBox flatWaterBasis;

        public TextBox flatDays;

        public TextBox sewerRate;

        public TextBox sewerAct;

        public TextBox treatmentRate;

        public TextBox treatmentAct;

        public TextBox waterVat;

        public TextBox wasteVat;

        public TextBox feeVat;

        public TextBox useFee;

        public TextBox dischargeFee;

        public TextBox waterFeeAct;

        public Guid request;
    }

    private sealed class TariffGroupScope
    {
        /// <summary>
        /// A tariff belongs to the group by Kind alone.
        /// </summary>
        internal bool Matches(MunicipalUtilitiesPanel.Tariff tariff)
        {
            return tariff.Kind == this.group.Kind;
        }

        public (string Kind, string TitleMk, string TitleEn) group;

        public MunicipalUtilitiesPanel owner;
    }

    private sealed class LatestTariffScope
    {
        internal Func<Task> NewTariffForm(StackPanel form)
        {
            // The group's latest tariff is opened with edit set to false, so the form builds a new
            // tariff from it.
            return this.group.owner.TariffForm(form, this.latest, false);
        }

        public MunicipalUtilitiesPanel.Tariff latest;

        public MunicipalUtilitiesPanel.TariffGroupScope group;
    }

    private sealed class TariffScope
    {
        internal Func<Task> EditTariffForm(StackPanel form)
        {
            // The same form factory is used with edit set to true, which makes BuildPayload send
            // this tariff's revision.
            return this.latest.group.owner.TariffForm(form, this.tariff, true);
        }

        internal bool IsForRevision(MunicipalUtilitiesPanel.BillingRule rule)
        {
            // Billing rules are attached to the exact tariff revision, not to the tariff id.
            return rule.TariffRevision == this.tariff.Revision;
        }

        internal Func<Task> NewBillingRuleForm(StackPanel form)
        {
            return this.latest.group.owner.BillingRuleForm(form, this.tariff);
        }

        public MunicipalUtilitiesPanel.Tariff tariff;

        public MunicipalUtilitiesPanel.LatestTariffScope latest;
    }

    private sealed class BillingRuleScope
    {
        internal Func<Task> WithdrawForm(StackPanel form)
        {
            // The chain from rule to tariff, latest tariff and group is followed to reach the
            // owning panel.
            return this.tariffScope.latest.group.owner.WithdrawBillingRuleForm(form, this.rule);
        }

        public MunicipalUtilitiesPanel.BillingRule rule;

        public MunicipalUtilitiesPanel.TariffScope tariffScope;
    }

    private sealed class TariffFormScope
    {
        /// <summary>
        /// The three measured waste price fields always share one visibility.
        /// </summary>
        internal void UpdatePriceVisibility()
        {
            this.waterMetered.Visibility = MunicipalUtilitiesPanel.PriceVisibility(this.water, "measured");
            this.waterFlat.Visibility = MunicipalUtilitiesPanel.PriceVisibility(this.water, "flat");
            this.wasteFlat.Visibility = MunicipalUtilitiesPanel.PriceVisibility(this.waste, "flat");
            this.wasteWeight.Visibility = (this.wasteVolume.Visibility = (this.wasteArea.Visibility = MunicipalUtilitiesPanel.PriceVisibility(this.waste, "measured")));
        }

        internal void OnWaterModeChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdatePriceVisibility();
        }

        internal void OnWasteModeChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdatePriceVisibility();
        }

        internal object BuildPayload()
        {
            // Each price comes from VisiblePrice, so a field's visibility decides what it
            // contributes.
            var prices = new { WaterMetered = MunicipalUtilitiesPanel.VisiblePrice(this.waterMetered), WaterFlat = MunicipalUtilitiesPanel.VisiblePrice(this.waterFlat), WasteFlat = MunicipalUtilitiesPanel.VisiblePrice(this.wasteFlat), WasteArea = MunicipalUtilitiesPanel.VisiblePrice(this.wasteArea), WasteWeight = MunicipalUtilitiesPanel.VisiblePrice(this.wasteWeight), WasteVolumePerMember = MunicipalUtilitiesPanel.VisiblePrice(this.wasteVolume) };
            // For measured waste, any one of the area, weight or per-member volume prices is
            // enough.
            bool hasWastePrice = prices.WasteArea.HasValue || prices.WasteWeight.HasValue || prices.WasteVolumePerMember.HasValue;
            // A form with both modes set to "none" is rejected, and so is any visible price field
            // left without a value. For example, a flat water mode with an empty flat price fails
            // here.
            if ((MunicipalUtilitiesPanel.SelectedMode(this.water) == "none" && MunicipalUtilitiesPanel.SelectedMode(this.waste) == "none") || (this.waterMetered.Visibility == Visibility.Visible && !prices.WaterMetered.HasValue) || (this.waterFlat.Visibility == Visibility.Visible && !prices.WaterFlat.HasValue) || (this.wasteFlat.Visibility == Visibility.Visible && !prices.WasteFlat.HasValue) || (this.wasteArea.Visibility == Visibility.Visible && !hasWastePrice))
            {
                throw new XNetApiException("dalmetix-utility-tariff-form-price-required");
            }
            Guid? id = this.tariff?.Id;
            // In edit mode both id and revision are sent. A form started from the latest tariff
            // sends its id with a null revision.
            Guid? revision = (this.edit ? this.tariff?.Revision : null);
            return new
            {
                id = id,
                revision = revision,
                kind = MunicipalUtilitiesPanel.SelectedMode(this.kind),
                name = MunicipalUtilitiesPanel.Required(this.name),
                validFrom = MunicipalUtilitiesPanel.UtilityMonthValue(this.from),
                reference = MunicipalUtilitiesPanel.Required(this.reference),
                waterMetered = prices.WaterMetered,
                waterFlat = prices.WaterFlat,
                wasteFlat = prices.WasteFlat,
                wasteArea = prices.WasteArea,
                wasteWeight = prices.WasteWeight,
                wasteVolumePerMember = prices.WasteVolumePerMember
            };
        }

        /// <summary>
        /// The stored rate is shown in the current culture with two to six decimals; a null rate
        /// leaves the box empty.
        /// </summary>
        internal TextBox RateField(int index)
        {
            var (text, rate) = this.rates[index];
            TextBox textBox = MunicipalUtilitiesPanel.Field(this.form, text, 20);
            textBox.Text = rate?.ToString("0.00####", CultureInfo.CurrentCulture) ?? "";
            return textBox;
        }

        public TextBox waterMetered;

        public ComboBox water;

        public TextBox waterFlat;

        public TextBox wasteFlat;

        public ComboBox waste;

        public TextBox wasteArea;

        public TextBox wasteWeight;

        public TextBox wasteVolume;

        public MunicipalUtilitiesPanel.Tariff tariff;

        public bool edit;

        public ComboBox kind;

        public TextBox name;

        /// <summary>
        /// The month and year combo boxes together give the start month through UtilityMonthValue.
        /// </summary>
        public (ComboBox Month, ComboBox Year) from;

        public TextBox reference;

        public (string Title, decimal? Value)[] rates;

        public StackPanel form;
    }
}
