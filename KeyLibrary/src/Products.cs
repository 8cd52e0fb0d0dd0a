namespace KeyLibrary;

/// <summary>
/// The products a license key can be for.
/// </summary>
public enum Products {
    Planner,
    Analyzer,
    Converter,
}

public class ProductInfo {
    public ProductInfo(Products product, string productDisplayName) {
        Product = product;
        ProductDisplayName = productDisplayName;
    }
    public Products Product { get; }
    public string ProductDisplayName { get; }
}
