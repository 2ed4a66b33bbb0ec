namespace SolnoRo.Core.Api;

/// <summary>Цена для показа: зачёркнутая цена и признак персональной цены.</summary>
public sealed record PlanDisplayPrice(decimal Price, decimal? Strike, bool IsPersonal);

public static class PlanPricing
{
    /// <summary>
    /// Персональная цена в валюте, если она ниже каталожной, показывается с зачёркнутой каталожной;
    /// иначе — каталожная, а зачёркнута старая цена, если она выше.
    /// </summary>
    public static PlanDisplayPrice? Display(Plan plan, string currency)
    {
        if (plan.Prices == null || !plan.Prices.TryGetValue(currency, out var price) || price.Price <= 0)
            return null;

        if (plan.Personal != null && plan.Personal.TryGetValue(currency, out var its)
            && its.Price >= 0 && its.Price < price.Price)
            return new PlanDisplayPrice(its.Price, price.Price, true);

        var old = price.OldPrice;
        return new PlanDisplayPrice(price.Price, old is decimal z && z > price.Price ? old : null, false);
    }

    /// <summary>Отличается ли фактическая сумма от показанной (с точностью до сотых).</summary>
    public static bool Differs(decimal shown, decimal? actual)
        => actual is decimal value && Math.Round(value, 2) != Math.Round(shown, 2);
}
