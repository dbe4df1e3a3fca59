// Stands in for the front's plugin SDK (written from the plugin's calls): the restaurant, the
// terminal and its group, points of sale, halls and tables.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostRestaurant
    {
        ICurrency Currency { get; }
    }

    public interface ICurrency
    {
        string ShortNameForGui { get; }
    }

    public interface ITerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface ITerminalsGroup
    {
        IPriceCategory PriceCategory { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }

        string Name { get; }

        IReadOnlyList<ITable> Tables { get; }
    }

    public interface ITable
    {
        Guid Id { get; }

        int Number { get; }
    }
}
