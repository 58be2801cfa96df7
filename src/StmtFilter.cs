/*
 * Holds one member's statement query: property, member, date range, fetched password in sec, and
 * closing balance.
 */
using System;

namespace WebClub.QRLib
{
    public class StmtFilter
    {
        public string property_id { get; set; }
        public string member_id { get; set; }
        public string sec { get; set; }
        public DateTime start_date { get; set; }
        public DateTime end_date { get; set; }
        public double closing_balance { get; set; }
    }
}
