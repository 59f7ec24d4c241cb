/*
 * Plain driver and auto-dispatch records without change notification.
 */
namespace pelnetra.Models
{
    public class DriverDto
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// A bound list without a template shows each driver's Name.
        /// </summary>
        public override string ToString() => Name;
    }

    // 자동배차 기본값 조회/저장용
    public class AutoDispatchInfo
    {
        public bool On { get; set; }
        public long PickupDriverId { get; set; }
        public string Name { get; set; } = "";
    }
}
