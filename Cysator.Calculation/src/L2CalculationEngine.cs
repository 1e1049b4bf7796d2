/*
 * Computes a session-only L2 cost estimate from editable working lines checked against a read-only
 * parsed estimate. Calculate builds an L2EstimateIndex once and validates VAT, then prices each
 * line. A line is priced in one of two ways. If its position carries cjw, the stored unit price is
 * used. Otherwise labor, material and equipment unit costs are built from resource norms, prices,
 * krn and multipliers, and then Kp and Z are added, either per unit or from line totals. Any
 * failed step refuses only that line with a reason, and session totals are summed over the lines
 * that were not refused.
 */
using Cysator.Domain;

namespace Cysator.Calculation;

public sealed class L2CalculationEngine
{
    /// <summary>
    /// These identifiers and reason texts are copied into CalculationResult and LineCalculation, so
    /// changing them changes the output that callers see.
    /// </summary>
    public const string MethodId = "CYSATOR-L2";
    public const int MethodVersion = 1;
    public const string Level = "L2";
    public const string Durability = "ephemeral_session";
    /// <summary>
    /// Reported as the result's policy unless OverheadMode is FromTotals, in which case
    /// "from_rms_totals" is reported instead.
    /// </summary>
    public const string CjPolicy = "from_rms_unit_costs";
    public const string OwnPriceCjPolicy = "stored_cjw";
    /// <summary>
    /// Used when a position found in the index has neither cjw nor any ResourceInputs.
    /// </summary>
    public const string MissingNakladyReason = "Position has no RMS inputs and is not an own-price (cjw) line.";
    public const string MissingPositionReason = "Readonly position was not found for the working line.";
    public const string MissingResourcePriceReason = "Resource price (ZEST ce) is missing.";
    public const string InvalidResourcePriceReason = "Resource price is not a valid CYSATOR-NUM-01 number.";
    public const string MissingNormReason = "Resource norm (nz) is missing.";
    public const string InvalidNormReason = "Resource norm is not a valid number or arithmetic expression.";
    public const string MissingResourceTypeReason = "Resource type (R/M/S) is missing.";
    public const string OwnPriceMissingCjReason = "Own-price (cjw) line is missing stored cj.";

    /// <summary>
    /// Maior número de casas decimais entre cj stored e preços KJ do arquivo (2–4).
    /// </summary>
    public static int DetectUnitCostDecimals(CysatorReadonlyEstimate estimate)
    {
        // The scan starts at 2, so the switch below can only return 2, 3 or 4. For example, a KJ
        // price of 12.345 gives 3, and 1.23456 gives 4.
        ArgumentNullException.ThrowIfNull(estimate);

        var maxFraction = 2;
        foreach (var position in WalkPositions(estimate))
        {
            maxFraction = Math.Max(
                maxFraction,
                FractionDigits(position.UnitPriceRaw));

            foreach (var number in position.Kj.Numbers)
            {
                // A stored number that parsed cleanly is measured from its value; any other number
                // falls back to reparsing its raw text, and unparseable text counts as 0 digits.
                if (number.Status == CysatorStoredParseStatus.Ok && number.Value.HasValue)
                {
                    maxFraction = Math.Max(
                        maxFraction,
                        CysatorNumericContract.CountFractionDigits(number.Value.Value));
                    continue;
                }

                maxFraction = Math.Max(maxFraction, FractionDigits(number.Raw));
            }
        }

        return maxFraction switch
        {
            0 or 1 or 2 => 2,
            3 => 3,
            _ => 4
        };
    }

    public CalculationResult Calculate(
        WorkingEstimate working,
        CysatorReadonlyEstimate readonlyEstimate,
        L2CalculationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(readonlyEstimate);
        ArgumentNullException.ThrowIfNull(settings);

        // The index is built once per call and shared by every line, including for position
        // lookups, file rates and dictionary sections.
        var index = L2EstimateIndex.Build(readonlyEstimate);
        // A VAT percent from settings takes precedence over the file's value. A VAT value that is
        // missing, negative or has more than two decimals refuses the whole calculation.
        var vatRefusal = DescribeRate(settings.VatPercent ?? index.VatFromFile, "VAT", out var vatRate);

        var lines = new LineCalculation[working.Lines.Count];
        for (var i = 0; i < working.Lines.Count; i++)
        {
            // When VAT is refused, every line is refused with the same VAT reason and no line is
            // calculated.
            lines[i] = vatRefusal is null
                ? CalculateLine(working.Lines[i], settings, index)
                : LineCalculation.Refused(working.Lines[i].LineId, vatRefusal, null);
        }

        var vatAccepted = vatRefusal is null;
        decimal? totalWithoutVat = null;
        decimal? totalVat = null;
        decimal? totalGross = null;
        // Totals stay null unless VAT was accepted and at least one line was calculated; refused
        // lines are still passed to the aggregation.
        if (vatAccepted && lines.Any(line => !line.IsRefused))
        {
            SessionVatAggregation.Apply(lines, vatRate, out var netTotal, out var vatTotal, out var grossTotal);
            totalWithoutVat = netTotal;
            totalVat = vatTotal;
            totalGross = grossTotal;
        }

        var reasonSummary = vatRefusal ?? (lines.Any(line => line.IsRefused)
            ? "Refused one or more lines."
            : "Calculated.");

        // When VAT is refused, the Kp, Z and VAT rates are reported as null, and the source label
        // becomes "refused".
        return CalculationResult.Session(
            reasonSummary,
            vatAccepted ? "settings+file" : "refused",
            vatAccepted ? settings.KpPercent : null,
            vatAccepted ? settings.ZPercent : null,
            vatAccepted ? vatRate : null,
            lines,
            totalWithoutVat,
            totalVat,
            totalGross,
            MethodId,
            MethodVersion,
            Level,
            settings.OverheadMode == L2OverheadMode.FromTotals ? "from_rms_totals" : CjPolicy,
            true);
    }

    private static LineCalculation CalculateLine(
        WorkingLine line,
        L2CalculationSettings settings,
        L2EstimateIndex index)
    {
        // Only the text before the first tab is read as the quantity. For example, "12\t5" is
        // parsed as 12 and produces a warning.
        var quantityRaw = line.Quantity.CurrentRaw;
        var quantityTrailing = false;
        if (quantityRaw is not null && quantityRaw.Contains('\t'))
        {
            quantityTrailing = true;
            quantityRaw = quantityRaw.Split('\t')[0];
        }

        var quantity = CysatorNumericContract.Parse(quantityRaw);
        // Warnings are computed before any refusal so that a refused line still carries them. The
        // tab warning is added only when the quantity actually parsed.
        var warning = CombineWarnings(
            string.IsNullOrWhiteSpace(line.Unit.CurrentRaw) ? "Unit is missing." : null,
            quantityTrailing && !quantity.IsMissing && !quantity.IsRefused
                ? "Quantity uses only the column before the first tab."
                : null);

        if (quantity.IsMissing)
        {
            return LineCalculation.Refused(line.LineId, "Quantity is missing.", warning);
        }

        if (quantity.IsRefused)
        {
            return LineCalculation.Refused(line.LineId, "Quantity is not a valid CYSATOR-NUM-01 number.", warning);
        }

        // The working line is matched to its read-only position by SourceSectionIndex; if no
        // position is found, the line is refused.
        if (!index.TryPosition(line.SourceSectionIndex, out var located))
        {
            return LineCalculation.Refused(line.LineId, MissingPositionReason, warning);
        }

        // A non-blank cjw on the position skips rates, resources and multipliers entirely, so Kp
        // and Z are not resolved for own-price lines.
        if (!string.IsNullOrWhiteSpace(located.Position.CjwRaw))
        {
            return CalculateOwnPrice(line, quantity.Value, warning);
        }

        // Kp is resolved before Z. A bad Kp value refuses the line even if Z would also be bad, so
        // the reason names Kp.
        var kpRefusal = ResolveRate(settings.KpPercent, located.KpFromFile, settings.ApplyDzialFileOverrides, "Kp", out var kpRate);
        if (kpRefusal is not null)
        {
            return LineCalculation.Refused(line.LineId, kpRefusal, warning);
        }

        var zRefusal = ResolveRate(settings.ZPercent, located.ZFromFile, settings.ApplyDzialFileOverrides, "Z", out var zRate);
        if (zRefusal is not null)
        {
            return LineCalculation.Refused(line.LineId, zRefusal, warning);
        }

        if (located.Position.ResourceInputs.Count == 0)
        {
            return LineCalculation.Refused(line.LineId, MissingNakladyReason, warning);
        }

        if (!TryAccumulateResources(
                located.Position, settings, index,
                out var rj, out var mj, out var sj,
                out var resourceRefusal))
        {
            return LineCalculation.Refused(line.LineId, resourceRefusal!, warning);
        }

        // Each of R, M and S is rounded again here, after every resource cost has already been
        // rounded while being summed.
        var unitDecimals = settings.UnitCostDecimals;
        rj = CysatorNumericContract.RoundUnit(rj, unitDecimals);
        mj = CysatorNumericContract.RoundUnit(mj, unitDecimals);
        sj = CysatorNumericContract.RoundUnit(sj, unitDecimals);

        var kpFlags = located.KpFlags;
        var zFlags = located.ZFlags;

        // In FromTotals mode, Kp and Z are computed on quantity-times-cost subtotals. Example:
        // quantity 2, rj 10, mj 5, sj 3, Kp 60%, Z 10%, with no flags. The basis for Kp is
        // 20+6=26, so kp=15.6. The basis for Z is 20+6+15.6, so z=4.16. The line total is 55.76,
        // which is 27.88 per unit before rounding.
        if (settings.OverheadMode == L2OverheadMode.FromTotals)
        {
            var lineSubtotalR = CysatorNumericContract.RoundMoney(quantity.Value * rj);
            var lineSubtotalM = CysatorNumericContract.RoundMoney(quantity.Value * mj);
            var lineSubtotalS = CysatorNumericContract.RoundMoney(quantity.Value * sj);

            var kpBasis = BasisAmount(lineSubtotalR, lineSubtotalM, lineSubtotalS, kpFlags, precedingAmount: 0m);
            var kp = CysatorNumericContract.RoundL2Money(kpRate * kpBasis / 100m);
            var zBasis = BasisAmount(lineSubtotalR, lineSubtotalM, lineSubtotalS, zFlags, precedingAmount: kp);
            var z = CysatorNumericContract.RoundL2Money(zRate * zBasis / 100m);
            var lineTotalNetto = CysatorNumericContract.RoundL2Money(lineSubtotalR + lineSubtotalM + lineSubtotalS + kp + z);
            // A quantity of zero yields zero per-unit values instead of dividing by zero, while
            // the line totals remain zero.
            var totalPerUnit = quantity.Value == 0m ? 0m : CysatorNumericContract.RoundL2Money(lineTotalNetto / quantity.Value);

            var kpPerUnit = quantity.Value == 0m ? 0m : CysatorNumericContract.RoundL2Unit(kp / quantity.Value, unitDecimals);
            var zPerUnit = quantity.Value == 0m ? 0m : CysatorNumericContract.RoundL2Unit(z / quantity.Value, unitDecimals);

            return LineCalculation.CalculatedL2(
                line.LineId,
                warning,
                rj, mj, sj,
                kpPerUnit, zPerUnit,
                totalPerUnit,
                lineSubtotalR, lineSubtotalM, lineSubtotalS,
                kp, z, lineTotalNetto);
        }

        // In per-unit mode, overheads apply to unit costs. Using the same inputs as the FromTotals
        // example, kpUnit is 60%×13=7.8 and zUnit is 10%×(13+7.8)=2.08. That gives cj=27.88 and a
        // total of 55.76, before rounding.
        var kpUnit = CysatorNumericContract.RoundL2Unit(kpRate * BasisAmount(rj, mj, sj, kpFlags, precedingAmount: 0m) / 100m, unitDecimals);
        var zUnit = CysatorNumericContract.RoundL2Unit(zRate * BasisAmount(rj, mj, sj, zFlags, precedingAmount: kpUnit) / 100m, unitDecimals);
        var cj = CysatorNumericContract.RoundL2Money(rj + mj + sj + kpUnit + zUnit);
        var total = CysatorNumericContract.RoundL2Money(quantity.Value * cj);

        return LineCalculation.CalculatedL2(
            line.LineId,
            warning,
            rj, mj, sj,
            kpUnit, zUnit,
            cj,
            CysatorNumericContract.RoundMoney(quantity.Value * rj),
            CysatorNumericContract.RoundMoney(quantity.Value * mj),
            CysatorNumericContract.RoundMoney(quantity.Value * sj),
            CysatorNumericContract.RoundL2Money(quantity.Value * kpUnit),
            CysatorNumericContract.RoundL2Money(quantity.Value * zUnit),
            total);
    }

    private static LineCalculation CalculateOwnPrice(
        WorkingLine line,
        decimal quantity,
        string? warning)
    {
        // The own price is read from the working line's UnitPrice, not from the position's cjw
        // text, and it allows at most two decimal places.
        var cjToken = CysatorNumericContract.Parse(line.UnitPrice.CurrentRaw, maxFractionDigits: 2);
        if (cjToken.IsMissing)
        {
            return LineCalculation.Refused(line.LineId, OwnPriceMissingCjReason, warning);
        }

        if (cjToken.IsRefused)
        {
            return LineCalculation.Refused(line.LineId, "Unit price is not a valid CYSATOR-NUM-01 number.", warning);
        }

        // An own-price line reports zeros for R, M, S, Kp and Z, so only cj and the line value
        // carry amounts.
        var lineTotal = CysatorNumericContract.RoundMoney(quantity * cjToken.Value);
        return LineCalculation.CalculatedL2(
            line.LineId,
            warning,
            rj: 0m,
            mj: 0m,
            sj: 0m,
            kpj: 0m,
            zj: 0m,
            cj: cjToken.Value,
            laborTotal: 0m,
            materialTotal: 0m,
            equipmentTotal: 0m,
            kpTotal: 0m,
            zTotal: 0m,
            lineValue: lineTotal);
    }

    private static bool TryAccumulateResources(
        CysatorReadonlyPosition position,
        L2CalculationSettings settings,
        L2EstimateIndex index,
        out decimal rj,
        out decimal mj,
        out decimal sj,
        out string? refusal)
    {
        // The outputs are zeroed first so that a refusal partway through leaves no costs from
        // earlier inputs behind.
        rj = mj = sj = 0m;
        refusal = null;

        // Multipliers and krn are resolved once per position and apply to every resource input of
        // that position.
        var multipliers = ResolveMultipliers(position.SectionIndex, settings, index);
        var positionKrn = PositionKrn(position);

        foreach (var input in position.ResourceInputs)
        {
            // An input listed in NzOverrides is never treated as a stored auxiliary percentage. If
            // it is still an auxiliary input, its overridden norm is used as the percentage
            // instead.
            var normOverride = settings.NzOverrides.ContainsKey(input.SectionIndex);
            // Auxiliary inputs use the running totals at the moment they are reached, so their
            // place in ResourceInputs changes the result.
            if (CysatorStoredPreviewRules.TryAuxiliaryPercent(input, out var auxType, out var auxPercent) && !normOverride)
            {
                if (!TryAddAuxiliaryMaterial(auxType!, auxPercent, ref rj, ref mj, ref sj, out refusal))
                {
                    return false;
                }

                continue;
            }

            if (!TryAcceptedNorm(input, settings, out var norm, out refusal))
            {
                return false;
            }

            if (CysatorStoredPreviewRules.TryAuxiliaryPercent(input, out _, out _) && normOverride)
            {
                if (!TryAddAuxiliaryMaterial(auxType!, norm, ref rj, ref mj, ref sj, out refusal))
                {
                    return false;
                }

                continue;
            }

            if (!TryResourcePrice(input, settings, index, out var price, out refusal))
            {
                return false;
            }

            var type = CysatorStoredPreviewRules.RmsType(input.ResolvedType);
            if (type.Length == 0)
            {
                refusal = MissingResourceTypeReason;
                return false;
            }

            var multiplier = type switch
            {
                "R" => multipliers.Labor ?? 1m,
                "M" => multipliers.Material ?? 1m,
                "S" => multipliers.Equipment ?? 1m,
                _ => 1m
            };

            // Each resource is rounded on its own before it is summed. For example, norm 2 × krn
            // 1.5 × multiplier 1 × price 10.125 gives 30.375, which is then rounded to
            // UnitCostDecimals.
            var unitCost = CysatorNumericContract.RoundUnit(
                norm * positionKrn * multiplier * price,
                settings.UnitCostDecimals);

            // A type that reaches this switch but is not R, M or S refuses the whole position
            // instead of being skipped.
            switch (type)
            {
                case "R":
                    rj += unitCost;
                    break;
                case "M":
                    mj += unitCost;
                    break;
                case "S":
                    sj += unitCost;
                    break;
                default:
                    refusal = MissingResourceTypeReason;
                    return false;
            }
        }

        return true;
    }

    private static bool TryAddAuxiliaryMaterial(
        string auxType,
        decimal percent,
        ref decimal rj,
        ref decimal mj,
        ref decimal sj,
        out string? refusal)
    {
        refusal = string.Empty;
        // The percentage is taken from the R, M or S total accumulated so far, and the result is
        // always added to material. For example, with rj at 100, an R-type input at 5% adds 5 to
        // mj.
        var auxBasis = auxType switch
        {
            "R" => (decimal?)rj,
            "M" => mj,
            "S" => sj,
            _ => null
        };

        if (auxBasis is null)
        {
            refusal = MissingResourceTypeReason;
            return false;
        }

        mj += percent / 100m * auxBasis.Value;
        return true;
    }

    private static bool TryAcceptedNorm(
        CysatorReadonlyResourceInput input,
        L2CalculationSettings settings,
        out decimal nz,
        out string? refusal)
    {
        nz = 0m;
        refusal = null;

        // A session override keyed by the input's SectionIndex takes precedence over every stored
        // norm, including unparseable ones.
        if (settings.NzOverrides.TryGetValue(input.SectionIndex, out var overrideNorm))
        {
            nz = overrideNorm;
            return true;
        }

        // A norm counts as missing when its tab field is absent; a parsed vector always has one.
        if (input.Nz.Status == CysatorStoredParseStatus.Missing)
        {
            refusal = MissingNormReason;
            return false;
        }

        // Only the first whitespace-separated slot of nz is used as the norm.
        var normVector = input.Nz.WithWhitespaceSplit(expectedSlots: 3);
        var primary = normVector.Numbers.Count > 0
            ? normVector.Numbers[0]
            : CysatorStoredNumberField.Missing();

        if (primary.Status == CysatorStoredParseStatus.Ok && primary.Value.HasValue)
        {
            nz = primary.Value.Value;
            return true;
        }

        // A first slot that is empty, or that parsed as Ok without a value, counts as a zero norm
        // rather than a refusal.
        if (primary.Status == CysatorStoredParseStatus.Missing || primary.Status == CysatorStoredParseStatus.Ok)
        {
            nz = 0m;
            return true;
        }

        var raw = primary.Raw;
        // Raw text that is not valid as a plain number is evaluated only if it looks like
        // arithmetic; otherwise the norm is refused as invalid.
        if (LooksLikeExpression(raw)
            && CysatorSafeArithmeticExpression.TryEvaluate(raw, out var evaluatedNorm))
        {
            nz = evaluatedNorm;
            return true;
        }

        refusal = InvalidNormReason;
        return false;
    }

    private static bool TryResourcePrice(
        CysatorReadonlyResourceInput input,
        L2CalculationSettings settings,
        L2EstimateIndex index,
        out decimal price,
        out string? refusal)
    {
        price = 0m;
        refusal = string.Empty;

        // A session price override applies only when the input resolves to a dictionary index that
        // maps to a dictionary section present in ZestPriceOverrides.
        if (input.ResolvedDictionaryIndex is { } dictIndex
            && index.TryDictionarySection(dictIndex, out var dictSection)
            && settings.ZestPriceOverrides.TryGetValue(dictSection, out var overridePrice))
        {
            price = overridePrice;
            return true;
        }

        if (input.ResolvedPrice is null || input.ResolvedPrice.Status == CysatorStoredParseStatus.Missing)
        {
            refusal = MissingResourcePriceReason;
            return false;
        }

        if (input.ResolvedPrice.Status == CysatorStoredParseStatus.Ok && input.ResolvedPrice.Value.HasValue)
        {
            price = input.ResolvedPrice.Value.Value;
            return true;
        }

        // A stored price that did not parse as Ok gets one more chance: its raw text is parsed
        // again under the numeric contract.
        var token = CysatorNumericContract.Parse(input.ResolvedPrice.Raw);
        if (token.IsMissing)
        {
            refusal = MissingResourcePriceReason;
            return false;
        }

        if (token.IsRefused)
        {
            refusal = InvalidResourcePriceReason;
            return false;
        }

        price = token.Value;
        return true;
    }

    private static L2MultiplierOverride ResolveMultipliers(
        int positionSectionIndex,
        L2CalculationSettings settings,
        L2EstimateIndex index)
    {
        // Each of the three multipliers is resolved separately, in this order: the session
        // override for the position, then the file value, then the global setting, then 1. This
        // lets a session override change labor alone while material still comes from the file.
        settings.PositionMultipliers.TryGetValue(positionSectionIndex, out var session);
        var file = index.TryPosition(positionSectionIndex, out var located)
            ? located.FileMultipliers
            : default;

        return new L2MultiplierOverride(
            session.Labor ?? file.Labor ?? settings.LaborMultiplier ?? 1m,
            session.Material ?? file.Material ?? settings.MaterialMultiplier ?? 1m,
            session.Equipment ?? file.Equipment ?? settings.EquipmentMultiplier ?? 1m);
    }

    private static decimal PositionKrn(CysatorReadonlyPosition position)
    {
        // A krn value that is missing or did not parse leaves resource costs unscaled, because it
        // counts as 1.
        if (position.Krn.Status == CysatorStoredParseStatus.Ok && position.Krn.Value.HasValue)
        {
            return position.Krn.Value.Value;
        }

        return 1m;
    }

    private static bool LooksLikeExpression(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // An expression is detected by any bracket, "*", "+" or "/", or by a minus sign that
        // follows a non-space character other than "(". So "1-2" and "2*3" count as expressions,
        // while "-1.5" and "1 -2" do not.
        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (c is '(' or ')' or '*' or '+' or '/')
            {
                return true;
            }

            if (c == '-' && i > 0 && !char.IsWhiteSpace(raw[i - 1]) && raw[i - 1] != '(')
            {
                return true;
            }
        }

        return false;
    }

    private static decimal BasisAmount(
        decimal labor,
        decimal material,
        decimal equipment,
        OverheadBasisFlags flags,
        decimal precedingAmount)
    {
        // Without explicit flags, the basis is labor plus equipment plus the preceding amount, and
        // material is left out. The individual flags are ignored in that case.
        if (!flags.HasAny)
        {
            return labor + equipment + precedingAmount;
        }

        var basis = 0m;
        if (flags.IncludeLabor)
        {
            basis += labor;
        }

        if (flags.IncludeMaterial)
        {
            basis += material;
        }

        if (flags.IncludeEquipment)
        {
            basis += equipment;
        }

        // The preceding amount is 0 for Kp and equals Kp for Z, so only Z can include Kp in its
        // base.
        if (flags.IncludePreceding)
        {
            basis += precedingAmount;
        }

        return basis;
    }

    private static string? ResolveRate(
        decimal? sessionRate,
        decimal? fileRate,
        bool applyDzialFileOverrides,
        string name,
        out decimal rate)
    {
        // When ApplyDzialFileOverrides is set, the file rate wins. For example, with file 8 and
        // session 10, the result is 8; without the setting it is 10. In either case, a null
        // preferred value falls back to the other one.
        var effective = applyDzialFileOverrides
            ? (fileRate ?? sessionRate)
            : (sessionRate ?? fileRate);

        return DescribeRate(effective, name, out rate);
    }

    private static string? DescribeRate(decimal? value, string name)
    {
        return DescribeRate(value, name, out _);
    }

    private static string? DescribeRate(decimal? value, string name, out decimal rate)
    {
        rate = 0m;
        if (value is null)
        {
            return L1CalculationEngine.MissingRateReason(name);
        }

        // Rates must be non-negative with at most two decimal places, so 23.125 is refused as
        // invalid.
        if (value.Value < 0m || !CysatorNumericContract.HasAtMostFractionDigits(value.Value, 2))
        {
            return L1CalculationEngine.InvalidRateReason(name);
        }

        rate = value.Value;
        return null;
    }

    private static string? CombineWarnings(string? first, string? second)
    {
        if (first is null)
        {
            return second;
        }

        // Two warnings are joined with "+" into a single string.
        return second is null ? first : $"{first}+{second}";
    }

    private static int FractionDigits(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        // Only text before the first tab is measured, and unparseable text counts as 0 digits.
        var token = CysatorNumericContract.Parse(raw.Split('\t')[0]);
        if (token.IsMissing || token.IsRefused)
        {
            return 0;
        }

        return CysatorNumericContract.CountFractionDigits(token.Value);
    }

    private static IEnumerable<CysatorReadonlyPosition> WalkPositions(CysatorReadonlyEstimate estimate)
    {
        // Positions inside elements are yielded first, then orphan positions, so the detected
        // decimal places cover every position.
        foreach (var element in estimate.Elements)
        {
            foreach (var position in element.Positions)
            {
                yield return position;
            }
        }

        foreach (var position in estimate.OrphanPositions)
        {
            yield return position;
        }
    }
}

/// <summary>
/// Stores which of labor, material, equipment and the preceding overhead make up an overhead basis.
/// HasAny records whether flags were written explicitly.
/// </summary>
internal readonly struct OverheadBasisFlags
{
    public OverheadBasisFlags(
        bool includeLabor,
        bool includeMaterial,
        bool includeEquipment,
        bool includePreceding,
        bool hasAny)
    {
        IncludeLabor = includeLabor;
        IncludeMaterial = includeMaterial;
        IncludeEquipment = includeEquipment;
        IncludePreceding = includePreceding;
        HasAny = hasAny;
    }

    public bool IncludeLabor { get; }

    public bool IncludeMaterial { get; }

    public bool IncludeEquipment { get; }

    public bool IncludePreceding { get; }

    public bool HasAny { get; }

    /// <summary>
    /// Because HasAny is false, BasisAmount ignores the individual flags of this value and applies
    /// its fixed labor, equipment and preceding rule.
    /// </summary>
    public static OverheadBasisFlags Default { get; } = new(true, false, true, true, false);

    public static OverheadBasisFlags Parse(string? raw, bool zModifierEligible)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // For blank text, IncludePreceding follows zModifierEligible. HasAny is still false,
            // so BasisAmount uses labor, equipment and the preceding amount regardless.
            return new OverheadBasisFlags(true, false, true, zModifierEligible, false);
        }

        // Once any text is present, every flag that is not named defaults to false, except op,
        // which defaults to zModifierEligible. For example, "nr=1;nm=0" gives labor true, material
        // false and equipment false.
        return new OverheadBasisFlags(
            Flag(raw, "nr"),
            Flag(raw, "nm"),
            Flag(raw, "ns"),
            Flag(raw, "op", zModifierEligible),
            true);
    }

    /// <summary>The key's written value; <paramref name="absent"/> when the text does not name the key.</summary>
    private static bool Flag(string raw, string key, bool absent = false)
    {
        var marker = key + "=";
        var searchIndex = 0;
        while (searchIndex < raw.Length)
        {
            var start = raw.IndexOf(marker, searchIndex, StringComparison.Ordinal);
            if (start < 0)
            {
                return absent;
            }

            // A marker counts only at the start of the text or after a tab, space or semicolon. So
            // "xnr=1" does not set nr, and the search continues after that match.
            if (start > 0 && raw[start - 1] is not ('\t' or ' ' or ';'))
            {
                searchIndex = start + marker.Length;
                continue;
            }

            var valueStart = start + marker.Length;
            var valueEnd = valueStart;
            while (valueEnd < raw.Length && raw[valueEnd] is not ('\t' or ' ' or ';'))
            {
                valueEnd++;
            }

            var value = raw[valueStart..valueEnd];
            // The value runs up to the next separator. "0", "0,0", "0.0" and an empty value mean
            // false, and any other text means true.
            return value is not ("0" or "0,0" or "0.0" or "");
        }

        return absent;
    }
}
