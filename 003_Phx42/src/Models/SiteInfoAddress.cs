/*
 * A postal address for a site, where FullAddress builds a multi-line block from whichever parts
 * are present, in a fixed order ending with Telephone.
 */
using System;

namespace Phx42.Models
{
    public class SiteInfoAddress
    {
        public string Id { get; set; }

        public string SiteId { get; set; }

        public string ShipToCompanyOrName { get; set; }

        public string Attn { get; set; }

        public string StreetAddress1 { get; set; }

        public string StreetAddress2 { get; set; }

        public string City { get; set; }

        public string StateOrProvince { get; set; }

        public string ZipOrPostalCode { get; set; }

        public string Country { get; set; }

        public string Telephone { get; set; }

        public string FullAddress
        {
            get
            {
                // Each part that is not null is followed by a newline, while a null part adds
                // nothing. An empty string still adds a blank line. Telephone gets no newline, so
                // with ShipToCompanyOrName "A", City "B" and every other part null, the result is
                // "A", newline, "B", newline, with a trailing newline.
                return (ShipToCompanyOrName == null ? "" : ShipToCompanyOrName + Environment.NewLine) +
                    (Attn == null ? "" : Attn + Environment.NewLine) +
                    (StreetAddress1 == null ? "" : StreetAddress1 + Environment.NewLine) +
                    (StreetAddress2 == null ? "" : StreetAddress2 + Environment.NewLine) +
                    (City == null ? "" : City + Environment.NewLine) +
                    (StateOrProvince == null ? "" : StateOrProvince + Environment.NewLine) +
                    (ZipOrPostalCode == null ? "" : ZipOrPostalCode + Environment.NewLine) +
                    (Country == null ? "" : Country + Environment.NewLine) +
                    Telephone;

            }
        }
    }
}
