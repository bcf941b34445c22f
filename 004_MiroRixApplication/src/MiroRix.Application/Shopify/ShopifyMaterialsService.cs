/*
 * Pure functions over a materials snapshot: each operation either throws, returns the same
 * instance, or returns a copy built with `with`, leaving the input untouched. New and edited
 * materials pass through Validate, which trims text, enforces length limits, name uniqueness and a
 * single currency for the whole snapshot. Stock only moves through the opening movement,
 * ChangeStock and ConsumeForProduction, each of which appends movements tagged with an operation
 * key; a key already present in Movements makes the call return the snapshot unchanged.
 * Bill-of-materials lines link a variant to a material with a per-unit quantity and are read by
 * BuildableUnits and ConsumeForProduction.
 */
namespace MiroRix.Application.Shopify;

/// <summary>
/// Coeur métier du référentiel des matières premières.
/// Les opérations de modification retournent un nouvel instantané : les appelants
/// choisissent donc explicitement de persister ou non le résultat.
/// </summary>
public static class ShopifyMaterialsService
{
    /// <summary>Ajoute une matière première après validation complète.</summary>
    public static ShopifyMaterialsSnapshot AddMaterial(
        ShopifyMaterialsSnapshot snapshot, ShopifyRawMaterial material)
    {
        // Validate gets a null excludingId, so the name is compared against every existing
        // material; a CreatedAt supplied by the caller is kept, otherwise the current UTC time is
        // used.
        var cleanMaterial = Validate(snapshot, material, null) with
        {
            CreatedAt = material.CreatedAt ?? DateTimeOffset.UtcNow,
        };
        // Validate has already rejected negative stock, so only a positive opening stock produces
        // a movement, keyed "opening:" plus the material Id; a zero stock adds no history.
        var movements = cleanMaterial.Stock <= 0m
            ? snapshot.Movements
            : snapshot.Movements.Append(new ShopifyMaterialMovement(
                Guid.NewGuid().ToString("N"),
                cleanMaterial.Id,
                "opening:" + cleanMaterial.Id,
                "opening",
                cleanMaterial.Stock,
                DateTimeOffset.UtcNow)).ToArray();

        // The snapshot currency is fixed by the first material added to a snapshot that has none;
        // later materials must match it in Validate.
        return snapshot with
        {
            Materials = snapshot.Materials.Append(cleanMaterial).ToArray(),
            Movements = movements,
            CurrencyCode = string.IsNullOrEmpty(snapshot.CurrencyCode)
                ? cleanMaterial.CurrencyCode.ToUpperInvariant()
                : snapshot.CurrencyCode,
        };
    }

    /// <summary>Met à jour les métadonnées sans détruire l'historique du stock.</summary>
    public static ShopifyMaterialsSnapshot UpdateMaterial(
        ShopifyMaterialsSnapshot snapshot, ShopifyRawMaterial material)
    {
        // SingleOrDefault throws if two materials share the Id, rather than picking one of them.
        var current = snapshot.Materials.SingleOrDefault(item => item.Id == material.Id)
            ?? throw new ArgumentException("Matière première inconnue.", nameof(material));
        // Stock and CreatedAt are copied from the stored material, so an update can never change
        // the balance; stock must move through ChangeStock or ConsumeForProduction so that a
        // movement is recorded.
        var requested = material with { Stock = current.Stock, CreatedAt = current.CreatedAt };
        // Passing the material's own Id stops its current name from counting as a duplicate of
        // itself.
        var cleanMaterial = Validate(snapshot, requested, material.Id);

        // Replacement by Id keeps the original order of the materials.
        return snapshot with
        {
            Materials = snapshot.Materials.Select(item =>
                item.Id == cleanMaterial.Id ? cleanMaterial : item).ToArray(),
        };
    }

    /// <summary>Supprime une matière seulement si elle n'intervient plus nulle part.</summary>
    public static ShopifyMaterialsSnapshot RemoveMaterial(
        ShopifyMaterialsSnapshot snapshot, string materialId)
    {
        if (!snapshot.Materials.Any(item => item.Id == materialId))
            throw new ArgumentException("Matière première inconnue.", nameof(materialId));
        // Bill lines are checked before movements; a material created with a positive stock
        // already has an opening movement, so it can never be removed.
        if (snapshot.BillOfMaterials.Any(line => line.MaterialId == materialId))
            throw new InvalidOperationException(
                "Supprimez d’abord les références de nomenclature avant de retirer cette matière.");
        if (snapshot.Movements.Any(movement => movement.MaterialId == materialId))
            throw new InvalidOperationException(
                "Une matière ayant un historique de mouvements ne peut pas être supprimée.");

        return snapshot with
        {
            Materials = snapshot.Materials.Where(item => item.Id != materialId).ToArray(),
        };
    }

    /// <summary>Ajoute ou remplace la quantité de matière consommée par unité finale.</summary>
    public static ShopifyMaterialsSnapshot SetBillOfMaterial(
        ShopifyMaterialsSnapshot snapshot,
        string variantId,
        string materialId,
        decimal quantityPerUnit)
    {
        // The variant Id is only checked for being non-blank; only the material must exist in the
        // snapshot.
        if (string.IsNullOrWhiteSpace(variantId) ||
            !snapshot.Materials.Any(material => material.Id == materialId))
            throw new ArgumentException("Variante ou matière première inconnue.");
        if (quantityPerUnit <= 0m)
            throw new ArgumentOutOfRangeException(
                nameof(quantityPerUnit),
                "La quantité par produit doit être supérieure à zéro.");

        // Any line for the same variant and material pair is dropped before the new one is
        // appended, so the pair keeps one line, moved to the end. Example: [(v1,m1,2),(v1,m2,1)]
        // with (v1,m1,3) becomes [(v1,m2,1),(v1,m1,3)].
        var lines = snapshot.BillOfMaterials
            .Where(line => line.VariantId != variantId || line.MaterialId != materialId)
            .Append(new ShopifyBillOfMaterialLine(variantId, materialId, quantityPerUnit))
            .ToArray();
        return snapshot with { BillOfMaterials = lines };
    }

    /// <summary>Retire une ligne existante de nomenclature.</summary>
    public static ShopifyMaterialsSnapshot RemoveBillOfMaterialLine(
        ShopifyMaterialsSnapshot snapshot, string variantId, string materialId)
    {
        if (!snapshot.BillOfMaterials.Any(line =>
                line.VariantId == variantId && line.MaterialId == materialId))
            throw new ArgumentException("Ligne de nomenclature inconnue.");
        return snapshot with
        {
            BillOfMaterials = snapshot.BillOfMaterials
                .Where(line => line.VariantId != variantId || line.MaterialId != materialId)
                .ToArray(),
        };
    }

    /// <summary>Calcule le nombre d'unités constructibles d'une variante avec le stock actuel.</summary>
    public static decimal? BuildableUnits(ShopifyMaterialsSnapshot snapshot, string variantId)
    {
        // Returns null when the variant has no bill lines or when a line points to a missing
        // material, instead of reporting zero.
        var lines = snapshot.BillOfMaterials.Where(line => line.VariantId == variantId).ToArray();
        if (lines.Length == 0) return null;
        var materials = snapshot.Materials.ToDictionary(
            material => material.Id,
            StringComparer.Ordinal);
        if (lines.Any(line => !materials.ContainsKey(line.MaterialId))) return null;
        // The variant is limited by its scarcest material. Example: stock 10 at 3 per unit gives
        // floor(3.33) = 3, stock 5 at 1 per unit gives 5, so the result is 3.
        return lines.Min(line =>
            decimal.Floor(materials[line.MaterialId].Stock / line.QuantityPerUnit));
    }

    /// <summary>
    /// Change le stock par une entrée ou un ajustement négatif. La clé d'opération
    /// rend l'opération idempotente : une clé déjà appliquée est ignorée.
    /// </summary>
    public static ShopifyMaterialsSnapshot ChangeStock(
        ShopifyMaterialsSnapshot snapshot,
        string materialId,
        decimal delta,
        string operationKey,
        string? note = null,
        DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(operationKey))
            throw new ArgumentException("Une clé d’opération est obligatoire.", nameof(operationKey));
        // The idempotency check comes before the material lookup and the delta check, so a
        // repeated key returns the snapshot unchanged even with different arguments.
        if (snapshot.Movements.Any(movement => movement.OperationKey == operationKey))
            return snapshot; // opération déjà appliquée : on préserve le solde courant.
        var current = snapshot.Materials.SingleOrDefault(item => item.Id == materialId)
            ?? throw new ArgumentException("Matière première inconnue.", nameof(materialId));
        // Example: with stock 4, a delta of -4 brings it to 0 and is accepted, while -5 throws; a
        // delta of 0 always throws.
        if (delta == 0m || current.Stock + delta < 0m)
            throw new ArgumentOutOfRangeException(
                nameof(delta),
                "Le mouvement doit être non nul et ne peut pas rendre le stock négatif.");

        var updated = current with { Stock = current.Stock + delta };
        // Positive deltas are recorded as "receipt" and negative ones as "adjustment", with the
        // note trimmed or turned into null.
        var movement = new ShopifyMaterialMovement(
            Guid.NewGuid().ToString("N"),
            materialId,
            operationKey,
            delta > 0m ? "receipt" : "adjustment",
            delta,
            now ?? DateTimeOffset.UtcNow,
            Clean(note));
        return snapshot with
        {
            Materials = snapshot.Materials.Select(item =>
                item.Id == materialId ? updated : item).ToArray(),
            Movements = snapshot.Movements.Append(movement).ToArray(),
        };
    }

    /// <summary>
    /// Consomme atomiquement la nomenclature d'une variante pour une production.
    /// L'instantané entrant n'est pas muté : en cas d'échec, l'appelant conserve
    /// l'ancien stock ; en cas de succès, un seul instantané est persisté.
    /// </summary>
    public static ShopifyMaterialsSnapshot ConsumeForProduction(
        ShopifyMaterialsSnapshot snapshot,
        string variantId,
        decimal units,
        string operationKey,
        string? note = null,
        DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(operationKey))
            throw new ArgumentException("Une clé d’opération est obligatoire.", nameof(operationKey));
        // Every movement of one production shares the operation key, so finding any of them means
        // the whole production has already been applied.
        if (snapshot.Movements.Any(movement => movement.OperationKey == operationKey))
            return snapshot;
        if (units <= 0m)
            throw new ArgumentOutOfRangeException(nameof(units),
                "Le nombre d’unités à fabriquer doit être supérieur a zéro.");

        var lines = snapshot.BillOfMaterials
            .Where(line => line.VariantId == variantId)
            .ToArray();
        if (lines.Length == 0)
            throw new InvalidOperationException("Aucune nomenclature n’est définie pour cette variante.");

        var materials = snapshot.Materials.ToDictionary(
            material => material.Id,
            StringComparer.Ordinal);
        // Each line is paired with its material, or with null when the material is absent, so all
        // checks can run before anything changes.
        var resolved = lines.Select(line => (
            Line: line,
            Material: materials.GetValueOrDefault(line.MaterialId))).ToArray();
        if (resolved.Any(item => item.Material is null))
            throw new InvalidOperationException("La nomenclature référence une matière absente.");
        // Example: 2 per unit for 3 units needs 6; with stock 5 the whole production is refused
        // and no material is consumed.
        if (resolved.Any(item => item.Material!.Stock < item.Line.QuantityPerUnit * units))
            throw new InvalidOperationException("Stock insuffisant pour fabriquer cette quantité.");

        var occurredAt = now ?? DateTimeOffset.UtcNow;
        // A second Id-keyed dictionary collects the decreased materials while the original list
        // stays available for rebuilding in order.
        var updatedMaterials = snapshot.Materials.ToDictionary(
            material => material.Id,
            StringComparer.Ordinal);
        var movements = new List<ShopifyMaterialMovement>();
        foreach (var item in resolved)
        {
            var consumed = item.Line.QuantityPerUnit * units;
            updatedMaterials[item.Material!.Id] = item.Material with
            {
                Stock = item.Material.Stock - consumed,
            };
            // One negative "production" movement is added per bill line, all with the same key and
            // the same timestamp.
            movements.Add(new ShopifyMaterialMovement(
                Guid.NewGuid().ToString("N"),
                item.Material.Id,
                operationKey,
                "production",
                -consumed,
                occurredAt,
                Clean(note)));
        }

        // Materials are rebuilt from the dictionary in their original order; materials not in the
        // bill are returned as they were.
        return snapshot with
        {
            Materials = snapshot.Materials
                .Select(material => updatedMaterials[material.Id])
                .ToArray(),
            Movements = snapshot.Movements.Concat(movements).ToArray(),
        };
    }

    /// <summary>
    /// Blank or null text becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns a normalised copy (trimmed name and unit, uppercase currency, cleaned supplier);
    /// excludingId is the one Id skipped in the duplicate-name check.
    /// </summary>
    private static ShopifyRawMaterial Validate(
        ShopifyMaterialsSnapshot snapshot,
        ShopifyRawMaterial material,
        string? excludingId)
    {
        if (string.IsNullOrWhiteSpace(material.Name) || material.Name.Trim().Length > 120)
            throw new ArgumentException("Le nom de matière est obligatoire (120 caractères maximum).",
                nameof(material));
        if (string.IsNullOrWhiteSpace(material.Unit) || material.Unit.Trim().Length > 24)
            throw new ArgumentException("L’unité est obligatoire (24 caractères maximum).", nameof(material));
        // The supplier length is measured before trimming, unlike the name and unit.
        if (material.Supplier?.Length > 200)
            throw new ArgumentException("Le fournisseur ne peut pas dépasser 200 caractères.",
                nameof(material));
        if (material.Stock < 0m || material.UnitCost < 0m || material.LowStockThreshold < 0m)
            throw new ArgumentOutOfRangeException(nameof(material),
                "Le stock, le coût et le seuil ne peuvent pas être négatifs.");
        // Names are compared trimmed and case-insensitively under the current culture, so "Coton"
        // and " coton " clash.
        if (snapshot.Materials.Any(item =>
                item.Id != excludingId &&
                string.Equals(item.Name.Trim(), material.Name.Trim(),
                    StringComparison.CurrentCultureIgnoreCase)))
            throw new InvalidOperationException("Une matière première porte déjà ce nom.");
        // The match against the snapshot currency ignores case and is skipped when the snapshot
        // has none yet. Example: snapshot "EUR" accepts "eur", which is stored as "EUR".
        if (snapshot.CurrencyCode.Length > 0 &&
            !string.Equals(snapshot.CurrencyCode, material.CurrencyCode,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Tous les coûts du référentiel doivent utiliser la même devise.");
        // The currency must be exactly three ASCII letters; the code is not checked against any
        // list of currencies.
        if (material.CurrencyCode.Length != 3 ||
            material.CurrencyCode.Any(character => !char.IsAsciiLetter(character)))
            throw new ArgumentException("Saisissez un code devise ISO à trois lettres.",
                nameof(material));

        return material with
        {
            Name = material.Name.Trim(),
            Unit = material.Unit.Trim(),
            CurrencyCode = material.CurrencyCode.ToUpperInvariant(),
            Supplier = Clean(material.Supplier),
        };
    }
}
