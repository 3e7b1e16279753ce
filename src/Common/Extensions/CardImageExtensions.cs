/*
 * Builds the image URL for a payment card type. Three underscore types map to hyphenated file
 * names, any other type is used as given, and the result is lower-cased: "AMERICAN_EXPRESS" gives
 * american-express.png, "Visa" gives visa.png, and null or empty gives just .png.
 */
namespace Bratalor.Central.Store.Domain.Common.Extensions
{
    public static class CardImageExtensions
    {
        public static string GetCardImage(this string cardType)
        {
            string cardName;

            if (string.IsNullOrEmpty(cardType))
            {
                cardName = "";
            }
            else if (cardType.Equals("american_express", System.StringComparison.OrdinalIgnoreCase))
            {
                cardName = "american-express";
            }
            else if (cardType.Equals("diners_club", System.StringComparison.OrdinalIgnoreCase))
            {
                cardName = "diners-club";
            }
            else if (cardType.Equals("master", System.StringComparison.OrdinalIgnoreCase))
            {
                cardName = "mastercard";
            }
            else
            {
                cardName = cardType;
            }

            return $"https://js.chargify.com/latest/images/{cardName.ToLower()}.png";
        }
    }
}
