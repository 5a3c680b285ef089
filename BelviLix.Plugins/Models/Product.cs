/*
 * Models product XML read by XmlSerializer. A product has product codes and a list of variants,
 * and the current variant is the one whose Selected is "1". The selection helpers on Product find,
 * read, change or move that variant. Both product and variant choose their code through
 * ProductCode.GetCodeAll.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BelviLix.Plugins.Models
{
    public class ProductCode
    {
        [XmlElement("area")]
        public string Area { get; set; }
        [XmlElement("value")]
        public string Value { get; set; }

        // The code of the "ALL" area, or the first code when no code has that area.
        public static string GetCodeAll(List<ProductCode> codes)
        {
            // When no "ALL" code exists, codes[0] is read, so the list must then hold at least one
            // entry. "all" and "All" also count as ALL, and with several matches the first one
            // wins.
            return (codes.Find(code => string.Equals(code.Area, "ALL", StringComparison.OrdinalIgnoreCase)) ?? codes[0]).Value;
        }
    }

    public class KeyValueItem
    {
        [XmlElement("guid")]
        public string Guid { get; set; }
        [XmlElement("item")]
        public string Item { get; set; }
        [XmlElement("value")]
        public string Value { get; set; }
        [XmlElement("shared")]
        public bool Shared { get; set; }
        [XmlElement("visible")]
        public bool Visible { get; set; }
    }

    public class ProductVariant
    {
        [XmlElement("id")]
        public string ID { get; set; }
        // "1" marks the selected variant.
        [XmlElement("selected")]
        public string Selected { get; set; }
        [XmlArray("product_codes"), XmlArrayItem("product_code")]
        public List<ProductCode> ProductCodes { get; set; } = new List<ProductCode>();
        /// <summary>
        /// The value is computed on each read, and XmlSerializer skips it because it has no setter.
        /// </summary>
        public string ProductCode => GetProductCodeAll();

        public string GetProductCodeAll()
        {
            return Models.ProductCode.GetCodeAll(ProductCodes);
        }
    }

    public class Product<TVariant> where TVariant : ProductVariant
    {
        [XmlElement("id")]
        public string ID { get; set; }
        [XmlElement("class")]
        public string Class { get; set; }
        [XmlElement("manufacturer")]
        public string Manufacturer { get; set; }
        [XmlArray("product_codes"), XmlArrayItem("product_code")]
        public List<ProductCode> ProductCodes { get; set; } = new List<ProductCode>();
        [XmlArray("variants"), XmlArrayItem("variant")]
        public List<TVariant> Variants { get; set; } = new List<TVariant>();
        [XmlIgnore]
        public string QpdTempFileName { get; set; }

        public TVariant GetSelectedVariant()
        {
            // Only the exact string "1" counts. With several selected the first wins, and with
            // none the result is null.
            return Variants.Find(variant => variant.Selected == "1");
        }

        public int GetSelectedVariantIndex()
        {
            return Variants.FindIndex(variant => variant.Selected == "1");
        }

        public string GetSelectedVariantId()
        {
            // Like SetSelectedVariantId and GetSelectedVariantProductCodeAll, this needs a
            // selected variant; with none it throws NullReferenceException.
            return GetSelectedVariant().ID;
        }

        public void SetSelectedVariantId(string id)
        {
            // Changes the ID of the selected variant rather than selecting another one;
            // SetSelectedVariantWithIndex moves the selection.
            GetSelectedVariant().ID = id;
        }

        public void SetSelectedVariantWithIndex(int index)
        {
            // Marks the variant at index and clears all others. An index outside 0..Count-1, such
            // as -1, leaves no variant selected.
            for (int i = 0; i < Variants.Count; i++)
            {
                Variants[i].Selected = i == index ? "1" : string.Empty;
            }
        }

        public string GetProductCodeAll()
        {
            return ProductCode.GetCodeAll(ProductCodes);
        }

        public string GetSelectedVariantProductCodeAll()
        {
            return GetSelectedVariant().GetProductCodeAll();
        }
    }
}
