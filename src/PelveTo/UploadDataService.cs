/*
 * Pushes the plugin's reference data to the loyalty API: categories, discounts, products and
 * payment types as one batch, and remaining product amounts on their own. Each upload follows the
 * same path: build the list through a static Get method on its item type, post it with
 * ApiClient.Instance.PostRequestAsync to its endpoint, then check the reply with
 * ResponseValidationHelper. Every upload wraps all its work in its own try/catch, so a failure is
 * logged and goes no further.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PluginInstance.PelveTo.Dto;
using PluginInstance.PelveTo.Dto.Categories;
using PluginInstance.PelveTo.Dto.Discounts;
using PluginInstance.PelveTo.Dto.ProductRemains;
using PluginInstance.PelveTo.Dtos.Payments;
using Resto.Front.Api;

namespace PluginInstance.PelveTo
{
    public static class UploadDataService
    {
        public static async Task SendDictionariesAsync()
        {
            // All four tasks are created before any is awaited, so the requests may overlap and
            // have no set order. Because each catches its own exceptions, the awaited task
            // finishes once all four are done and does not fault because one of them failed.
            await Task.WhenAll(new List<Task>
            {
                SendCategoriesAsync(),
                SendDiscountsAsync(),
                SendProductsAsync(),
                SendPaymentTypesAsync()
            });
        }

        /// <summary>
        /// Being async void, this returns to the caller at its first await, and the caller cannot
        /// await it or learn when or whether it finished; the only trace of the outcome is the log.
        /// </summary>
        public static async void SendRemainingProductsAsync(List<RemainingProduct> remainingProductsList)
        {
            try
            {
                // The caller's list is posted as given, with no filtering, and the method's own
                // name is passed as the third argument.
                var remainingResponse = await ApiClient.Instance.PostRequestAsync<List<RemainingProduct>, BaseApiResponse>(
                    remainingProductsList,
                    "loyaltydata/remaining-amounts/change", "SendRemainingProductsAsync");
                // A response that fails validation is neither logged nor thrown here, so only a
                // valid one leaves a trace in the log.
                if (ResponseValidationHelper.IsValid(remainingResponse))
                {
                    PluginContext.Log.Info("Stop list update successfully send!");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in SendRemainingProductsAsync", e);
            }
        }

        private static async Task SendCategoriesAsync()
        {
            try
            {
                // The categories are read when the call runs, so each upload sends a fresh
                // snapshot.
                List<CategoryItem> categoryItems = CategoryItem.GetCategoryItems();
                var categoryItemsResponse =
                    await ApiClient.Instance.PostRequestAsync<List<CategoryItem>, BaseApiResponse>(
                        categoryItems, "loyaltydata/category/update", "SendCategoriesAsync");

                if (ResponseValidationHelper.IsValid(categoryItemsResponse))
                {
                    PluginContext.Log.Info("Categories updated successfully send!");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in SendCategoriesAsync", e);
            }
        }

        private static async Task SendProductsAsync()
        {
            try
            {
                // Unlike the other uploads, the products are read from NomenclatureItem and go to
                // the nomenclature endpoint.
                List<NomenclatureItem> nomenclatureItems = NomenclatureItem.GetNomenclatureItems();
                var nomenclatureItemsResponse =
                    await ApiClient.Instance.PostRequestAsync<List<NomenclatureItem>, BaseApiResponse>(
                        nomenclatureItems, "loyaltydata/nomenclature/update", "SendProductsAsync");

                if (ResponseValidationHelper.IsValid(nomenclatureItemsResponse))
                {
                    PluginContext.Log.Info("Products updated successfully send!");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in SendProductsAsync", e);
            }
        }

        private static async Task SendDiscountsAsync()
        {
            try
            {
                // Discounts follow the same build, post and validate steps as categories, with
                // their own endpoint.
                List<DiscountItem> discountItems = DiscountItem.GetDiscountItems();
                var discountItemsResponse =
                    await ApiClient.Instance.PostRequestAsync<List<DiscountItem>, BaseApiResponse>(
                        discountItems, "loyaltydata/discounts/update", "SendDiscountsAsync");

                if (ResponseValidationHelper.IsValid(discountItemsResponse))
                {
                    PluginContext.Log.Info("Discounts updated successfully send!");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in SendDiscountsAsync", e);
            }
        }

        private static async Task SendPaymentTypesAsync()
        {
            try
            {
                // Payment types are built through PaymentTypeRequest and are sent with the same
                // steps.
                List<PaymentTypeRequest> paymentTypeItems = PaymentTypeRequest.GetPaymentTypeItems();
                var paymentItemsResponse =
                    await ApiClient.Instance.PostRequestAsync<List<PaymentTypeRequest>, BaseApiResponse>(
                        paymentTypeItems, "loyaltydata/paymenttypes/update", "SendPaymentTypesAsync");

                if (ResponseValidationHelper.IsValid(paymentItemsResponse))
                {
                    PluginContext.Log.Info("Payment types updated successfully send!");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in SendPaymentTypesAsync", e);
            }
        }
    }
}
