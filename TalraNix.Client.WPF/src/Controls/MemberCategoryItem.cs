/*
 * Plain data for one member category. The category control fills it from server JSON, binds its
 * list to it, and copies its values into the edit form.
 */
namespace TalraNix.Client.WPF.Controls
{
    public class MemberCategoryItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public double PointsPerYuan { get; set; }
        public double PointsToYuan { get; set; }
        public double DiscountRate { get; set; }
        public int HasMemberPrice { get; set; }
        public int MemberPriceLevel { get; set; }
    }
}
