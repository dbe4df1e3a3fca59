// Stands in for the front's plugin SDK (written from the plugin's calls): the operations the front
// offers. Those that change data take the ICredentials of AuthenticateByPin; most of them are one-shot
// edits (an edit session and its submit in one call).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The SDK's IOperationService offers far more operations than this stub declares. Code built
    /// against the stub can use only the members listed here.
    /// </summary>
    public interface IOperationService
    {
        // Host, terminal, authentication and edits
        IHostRestaurant GetHostRestaurant();

        ITerminalSettings GetHostTerminalSettings();

        ITerminalsGroup GetHostTerminalsGroup();

        IReadOnlyList<IPointOfSale> GetTerminalsGroupPointsOfSale(ITerminalsGroup terminalsGroup);

        ICredentials AuthenticateByPin(string pin);

        IEditSession CreateEditSession();

        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);

        // Runs the editor on the order open on the order edit screen, if any.
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager currentView)> editor);

        // Reserves
        IReadOnlyList<IReserve> GetReserves();

        IReserve GetReserveById(Guid reserveId);

        IReserve TryGetReserveById(Guid reserveId);

        IReserve CreateBanquet(DateTime estimatedStartTime, string comment, IClient client, IEnumerable<ITable> tables, ICredentials credentials);

        IReserve CreateReserve(DateTime estimatedStartTime, string comment, IClient client, IEnumerable<ITable> tables, ICredentials credentials);

        void CancelReserve(IReserve reserve, ReserveCancelReason cancelReason, ICredentials credentials);

        // Orders, order external data and the plugin's custom data
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);

        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        void CancelBill(IOrder order, ICredentials credentials);

        string TryGetOrderExternalDataByKey(IOrder order, string key);

        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);

        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

        void AddOrUpdateCustomData(string key, string value);

        string TryGetCustomData(string key);

        void TryRemoveCustomData(string key);

        // Payments
        IReadOnlyList<IPaymentType> GetPaymentTypes();

        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);

        IPaymentType TryGetPaymentTypeById(Guid paymentTypeId);

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);

        IPaymentItem AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order,
            ICredentials credentials, IPointOfSale pointOfSale = null);

        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        void ChangePreliminaryPaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IPointOfSale pointOfSale = null,
            IPaymentDataContext context = null);

        // Discounts
        IReadOnlyList<IDiscountType> GetDiscountTypes();

        IDiscountType TryGetDiscountTypeById(Guid discountTypeId);

        void AddFlexibleSumDiscount(decimal discountSum, IDiscountType discountType, IOrder order, ICredentials credentials);

        void ChangeSelectiveDiscount(IEnumerable<(Guid orderItemId, decimal discountSum)> discountSums, IOrder order, IDiscountType discountType,
            ICredentials credentials);

        // Messages and buttons
        void AddNotificationMessage(string message, string source);

        void AddNotificationMessage(string message, string source, TimeSpan timeout);

        void AddErrorMessage(string message, string source);

        void AddErrorMessage(string message, string source, TimeSpan timeout);

        void AddWarningMessage(string message, string source);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);

        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback,
            string iconGeometryPath);

        // Staff, halls and tables
        IReadOnlyList<IUser> GetUsers();

        UserFullName GetUserFullName(IUser user);

        IReadOnlyList<IRestaurantSection> GetRestaurantSections();

        IReadOnlyList<ITable> GetTables();

        ITable TryGetTableById(Guid tableId);

        // Products and the stop list
        IProduct GetProductById(Guid productId);

        IProduct TryGetProductById(Guid productId);

        IReadOnlyList<IProduct> GetActiveProducts();

        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);

        IReadOnlyList<IProductGroup> GetProductGroups();

        IProductGroup TryGetProductGroupById(Guid productGroupId);

        IProductGroup TryGetParentByProductGroup(IProductGroup productGroup);

        Dictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts();

        // Order items (price null: the product's price)
        IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size = null,
            ICredentials credentials = null, OrderItemCourse course = OrderItemCourse.EMPTYVALUE, decimal? price = null);

        void ChangeOrderItemComment(string comment, IOrder order, IOrderCookingItemStub orderItem, ICredentials credentials);

        // Clients
        IClient GetClientById(Guid clientId);

        IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields searchFields);

        IClient CreateClient(Guid clientId, string name, IEnumerable<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);

        void ChangeClientName(string name, IClient client, ICredentials credentials);

        void ChangeClientSurname(string surname, IClient client, ICredentials credentials);

        void ChangeClientEmails(IEnumerable<EmailDto> emails, IClient client, ICredentials credentials);

        bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials);

        void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials);
    }
}
