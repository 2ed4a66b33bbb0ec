using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SolnoRo.Core.Api;
using Windows.System;

namespace SolnoRo.WinUI.Services;

/// <summary>The in-app purchase flow: the plans and the order come from <see cref="OrrisApi" />, and the
/// browser is only ever handed the pay page URL for the order's token.</summary>
public static class Purchase
{
    /// <summary>Opens the pay page for an order token in the browser.</summary>
    private static async Task OpenPayPage(string token)
    {
        await Launcher.LaunchUriAsync(new Uri("https://pay.solnoro.com/" + Uri.EscapeDataString(token)));
    }

    public static async Task ShowAsync(XamlRoot root)
    {
        var api = App.Current.State.Api;
        /* The shop currency: Russian accounts pay in ₽, everyone else in $. The client never converts. */
        var currency = L.Ru ? "RUB" : "USD";
        var plansTask = api.GetPlansAsync();

        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 380, MinWidth = 380 };
        var status = new TextBlock { Style = (Style)Application.Current.Resources["Muted"], Visibility = Visibility.Collapsed };
        var ring = new ProgressRing { IsActive = true, Width = 28, Height = 28, Margin = new Thickness(0, 12, 0, 12) };

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(ring);
        body.Children.Add(list);
        body.Children.Add(status);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = L.ChoosePlan,
            Content = body,
            PrimaryButtonText = L.Pay,
            CloseButtonText = L.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };

        /* A price change turns the dialog into a confirmation: the amount moved server-side, the customer must
           see the new figure and agree before paying. One confirmation round per change, then the pay page. */
        OrderInfo? confirmed = null;
        Plan? confirmedPlan = null;
        list.SelectionChanged += (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = list.SelectedItem != null;
            if (confirmed == null) return;
            confirmed = null;
            confirmedPlan = null;
            status.Visibility = Visibility.Collapsed;
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            if ((list.SelectedItem as FrameworkElement)?.Tag is not Plan plan) return;

            /* A confirmed amount means the plan was not changed, so the order is not created again — just
               open the already-created order. */
            if (confirmed != null && confirmedPlan == plan)
            {
                await OpenPayPage(confirmed.Token);
                return;
            }

            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            var order = await api.CreateOrderAsync(plan.Id, currency);

            if (order.Success && order.Free)
            {
                /* A free topup added to the balance: there is nothing to pay, the VPN state has the truth. */
                await App.Current.State.RefreshAsync();
            }
            else if (order.Success && !string.IsNullOrEmpty(order.Order?.Token)
                     && PlanPricing.Display(plan, currency)?.Price is { } shown
                     && PlanPricing.Differs(shown, order.Order.Amount))
            {
                args.Cancel = true;
                confirmed = order.Order;
                confirmedPlan = plan;
                status.Text = L.AmountDue(FormatPrice(order.Order.Amount!.Value, order.Order.Currency ?? currency));
                status.Visibility = Visibility.Visible;
                dialog.IsPrimaryButtonEnabled = true;
            }
            else if (order.Success && !string.IsNullOrEmpty(order.Order?.Token))
            {
                await OpenPayPage(order.Order.Token);
            }
            else
            {
                args.Cancel = true;
                status.Text = order.ErrorText;
                status.Visibility = Visibility.Visible;
                dialog.IsPrimaryButtonEnabled = true;
            }

            deferral.Complete();
        };

        async Task LoadPlansAsync()
        {
            var result = await plansTask;
            ring.IsActive = false;
            ring.Visibility = Visibility.Collapsed;

            /* Only plans with a price in the customer's currency are shown; every row below renders exactly
               what the API reported. */
            var plans = (result.Plans ?? new List<Plan>())
                .Where(p => PlanPricing.Display(p, currency) != null)
                .ToList();
            if (!result.Success || plans.Count == 0)
            {
                status.Text = result.Success ? L.NoPlans : result.ErrorText;
                status.Visibility = Visibility.Visible;
                dialog.PrimaryButtonText = L.OpenSite;
                dialog.IsPrimaryButtonEnabled = true;
                dialog.PrimaryButtonClick += async (_, _) => await Launcher.LaunchUriAsync(new Uri("https://solnoro.com/#pricing"));
                return;
            }

            foreach (var p in plans)
            {
                list.Items.Add(Row(p, currency));
            }
            list.SelectedIndex = 0;
        }
        _ = LoadPlansAsync();

        await Dialogs.ShowAsync(dialog);
    }

    /// <summary>Plan row like the site's pricing cards: name and description on the left, price on the right.
    /// Discounted prices carry a personal-price marker when the server says the row is the account's own, and
    /// show the regular price struck through below; the plan itself stays on the row (Tag) for the order call.</summary>
    private static FrameworkElement Row(Plan p, string currency)
    {
        var display = PlanPricing.Display(p, currency)!;   // non-null: the dialog only rows displayable plans
        /* English text where the plan has it, unless the UI is Russian. */
        var name = !L.Ru ? p.NameEn ?? p.Name : p.Name;
        var description = !L.Ru ? p.DescriptionEn ?? p.Description : p.Description;
        var price = FormatPrice(display.Price, currency);

        var row = new Grid { Padding = new Thickness(4, 10, 4, 10), Tag = p, ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var identity = new StackPanel { Spacing = 2 };
        identity.Children.Add(new TextBlock { Text = name ?? p.Id, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrEmpty(description))
        {
            identity.Children.Add(new TextBlock { Text = description, Style = (Style)Application.Current.Resources["Muted"], FontSize = 12 });
        }
        row.Children.Add(identity);

        var prices = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        if (display.IsPersonal)
        {
            /* Accent chip, the site's pricing-card treatment; persistent text, never a hover-only label. */
            prices.Children.Add(new Border
            {
                Background = (Brush)Application.Current.Resources["OrrisGreenSoftBrush"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = new TextBlock
                {
                    Text = L.YourPrice,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)Application.Current.Resources["OrrisGreenBrush"],
                },
            });
        }
        prices.Children.Add(new TextBlock { Text = price, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
        if (display.Strike is { } regular)
        {
            prices.Children.Add(new TextBlock
            {
                Text = FormatPrice(regular, currency),
                TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough,
                Foreground = (Brush)Application.Current.Resources["OrrisFaintBrush"],
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        Grid.SetColumn(prices, 1);
        row.Children.Add(prices);
        return row;
    }

    /// <summary>Formats the amount as the server reported it, in the given currency, without conversion.</summary>
    private static string FormatPrice(decimal v, string currency)
        => currency == "USD" ? "$" + v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " ₽";
}
