/*
 * Keeps a snapshot of stop-list remaining amounts and uploads product availability whenever those
 * amounts change. A single instance, created through Initialize, subscribes to the change
 * notification and re-reads the amounts. It diffs them by product key against the snapshot into
 * added, changed and deleted entries, then replaces the snapshot. The diff becomes
 * RemainingProduct records, sent through UploadDataService only when the list is not empty.
 * SendStopListWhenPluginStarted uploads the whole snapshot, and Dispose ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using PluginInstance.PelveTo.Dto.ProductRemains;

namespace PluginInstance.PelveTo
{
	internal class StopListChangeNotifier : IDisposable
	{
		/// <summary>
		/// Matches entries by key only, so Except and Intersect treat one product size with
		/// different amounts as the same entry.
		/// </summary>
		private static readonly IEqualityComparer<KeyValuePair<ProductAndSize, decimal>> RemainingsComparer = new ProductsComparer();
		private static StopListChangeNotifier _instance;

		private readonly IDisposable _subscription;

		/// <summary>
		/// Filled when the instance is created and replaced after each notification, so each diff
		/// compares against the amounts from the previous one.
		/// </summary>
		private Dictionary<ProductAndSize, decimal> _productRemainingAmount =
			PluginContext.Operations.GetStopListProductsRemainingAmounts();

		private StopListChangeNotifier()
		{
			// Intersect yields entries from currentAmounts, so in ChangedProducts x.Value is the
			// new amount and the indexer gives the old one. The Do step then swaps in the new
			// snapshot, so later _productRemainingAmount lookups read new amounts. Example: old 3,
			// new 1 counts as changed and is sent as not allowed.
			_subscription = PluginContext.Notifications.StopListProductsRemainingAmountsChanged
					.Select(_ => PluginContext.Operations.GetStopListProductsRemainingAmounts())
					.Select(
						currentAmounts =>
							new
							{
								AddedProducts =
									currentAmounts.Except(_productRemainingAmount, RemainingsComparer)
										.ToArray(),
								ChangedProducts =
									currentAmounts.Intersect(_productRemainingAmount, RemainingsComparer)
										.Where(x => x.Value - _productRemainingAmount[x.Key] != 0)
										.Select(x => x.Key)
										.ToArray(),
								DeletedProducts =
									_productRemainingAmount.Except(currentAmounts, RemainingsComparer).ToArray(),
								RemainingAmounts = currentAmounts
							})
					.Do(changes => { _productRemainingAmount = changes.RemainingAmounts; })
					.Select(
						changes =>
						{
							var remainingProductList = new List<RemainingProduct>();

							// Added products are sent only at amounts up to 1: 0 is sent as not
							// allowed, 0.5 or 1 as allowed, and 5 is not sent at all.
							if (changes.AddedProducts.Length != 0)
								foreach (var product in changes.AddedProducts.Where(p => p.Value <= 1))
									remainingProductList.Add(new RemainingProduct
									{
										AllowedForSale = product.Value > 0,
										ProductId = product.Key.Product.Id
									});

							if (changes.ChangedProducts.Length != 0)
							{
								// The snapshot already holds the new amounts here; a changed
								// product at 1 or below is sent as not allowed, and one above 1 as
								// allowed.
								foreach (var product in changes.ChangedProducts.Where(p => _productRemainingAmount[p] <= 1))
									remainingProductList.Add(new RemainingProduct
									{
										AllowedForSale = false,
										ProductId = product.Product.Id
									});

								foreach (var product in changes.ChangedProducts.Where(p => _productRemainingAmount[p] > 1))
									remainingProductList.Add(new RemainingProduct
									{
										AllowedForSale = true,
										ProductId = product.Product.Id
									});
							}

							if (changes.DeletedProducts.Length != 0)
								remainingProductList.AddRange(from product
															  in changes.DeletedProducts
															  select new RemainingProduct
															  {
																  // A product that has left the stop list is sent as
																  // allowed for sale.
																  AllowedForSale = true,
																  ProductId = product.Key.Product.Id
															  });

							return remainingProductList;
						})
					.Where(remainingProductList => remainingProductList.Any())
					.Subscribe(UploadDataService.SendRemainingProductsAsync);
		}

		public static StopListChangeNotifier Initialize()
		{
			// Later calls return the first instance.
			return _instance ?? (_instance = new StopListChangeNotifier());
		}

		public void SendStopListWhenPluginStarted()
		{
			// An empty snapshot sends nothing; otherwise every entry is sent, allowed when its
			// amount is above 0.
			if (_productRemainingAmount.Count > 0)
			{
				var remainingProductList = new List<RemainingProduct>();
				foreach (var product in _productRemainingAmount)
				{
					remainingProductList.Add(new RemainingProduct
					{
						AllowedForSale = product.Value > 0,
						ProductId = product.Key.Product.Id
					});
				}
				UploadDataService.SendRemainingProductsAsync(remainingProductList);
			}
		}

		public void Dispose()
		{
			_subscription?.Dispose();
		}

		private sealed class ProductsComparer : IEqualityComparer<KeyValuePair<ProductAndSize, decimal>>
		{
			public bool Equals(KeyValuePair<ProductAndSize, decimal> x, KeyValuePair<ProductAndSize, decimal> y)
			{
				// Static object.Equals, so two null keys count as equal; the hash below uses the
				// same key to stay consistent with it.
				return Equals(x.Key, y.Key);
			}

			public int GetHashCode(KeyValuePair<ProductAndSize, decimal> obj)
			{
				return obj.Key.GetHashCode();
			}
		}
	}
}
