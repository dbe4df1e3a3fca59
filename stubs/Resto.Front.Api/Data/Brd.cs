// Stands in for the front's plugin SDK (written from the plugin's calls): reserves, banquets and clients.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Brd
{
    public interface IReserve
    {
        Guid Id { get; }

        // Null until an order is bound to the reserve.
        IOrder Order { get; }

        ReserveStatus Status { get; }

        IClient Client { get; }

        DateTime? GuestsComingTime { get; }

        DateTime EstimatedStartTime { get; }

        TimeSpan Duration { get; }

        bool IsBanquet { get; }

        bool ShouldRemind { get; }

        int GuestsCount { get; }

        string Comment { get; }

        IReadOnlyList<ITable> Tables { get; }

        ReserveCancelReason? CancelReason { get; }
    }

    public interface IClient
    {
        Guid Id { get; }

        string Name { get; }

        string Surname { get; }

        string CardNumber { get; }

        IReadOnlyList<IPhone> Phones { get; }

        IReadOnlyList<IEmail> Emails { get; }

        DateTime? BirthDate { get; }

        Gender Gender { get; }
    }

    public interface IPhone
    {
        string Value { get; }

        bool IsMain { get; }
    }

    public interface IEmail
    {
        string Value { get; }

        string Comment { get; }

        bool IsMain { get; }
    }

    public class PhoneDto
    {
        public bool IsMain { get; set; }

        public string PhoneValue { get; set; }
    }

    public class EmailDto
    {
        public string Comment { get; set; }

        public string EmailValue { get; set; }

        public bool IsMain { get; set; }
    }

    public enum ReserveStatus
    {
        New,
        Started,
        Closed
    }

    public enum ReserveCancelReason
    {
        ClientRefused,
        ClientNotAppeared
    }

    // 0 (no member) is a client whose gender is not set.
    public enum Gender
    {
        Male = 1,
        Female = 2
    }
}
