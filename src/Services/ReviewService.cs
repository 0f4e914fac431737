/*
 * Reads, creates, edits, approves and soft-deletes product reviews through the EF Core context and
 * returns them as DTOs built by MapToDto. CreateReviewAsync first calls
 * CheckReviewEligibilityAsync. That check requires a shipped order by the customer that contains
 * the product, and no active review by that customer for the product. CreateReviewAsync then
 * checks that the specific order it was given meets the same rule. New reviews start unapproved.
 * Deletion only clears IsActive, so the row stays and the list queries filter it out.
 */
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;

namespace LittleShop.Services
{
    public class ReviewService : IReviewService
    {
        /// <summary>
        /// Each mutating method saves its own changes on this shared context before returning.
        /// </summary>
        private readonly LittleShopContext _context;
        private readonly ILogger<ReviewService> _logger;

        public ReviewService(LittleShopContext context, ILogger<ReviewService> logger)
        {
            _context = context;
            _logger = logger;
        }

        public async Task<ReviewDto?> GetReviewByIdAsync(Guid id)
        {
            // Product, Customer and ApprovedByUser are included so MapToDto can fill the product
            // name, display name and approver name. There is no IsActive filter, so soft-deleted
            // reviews are still returned here.
            var review = await _context.Reviews
                .Include(r => r.Product)
                .Include(r => r.Customer)
                .Include(r => r.ApprovedByUser)
                .FirstOrDefaultAsync(r => r.Id == id);

            return review == null ? null : MapToDto(review);
        }

        public async Task<IEnumerable<ReviewDto>> GetReviewsByProductAsync(Guid productId, bool approvedOnly = true)
        {
            // Product is not included, so ProductName in these DTOs falls back to an empty string
            // in MapToDto.
            var query = _context.Reviews
                .Include(r => r.Customer)
                .Include(r => r.ApprovedByUser)
                .Where(r => r.ProductId == productId && r.IsActive);

            // Passing false adds pending reviews, but inactive reviews stay excluded by the base
            // filter.
            if (approvedOnly)
            {
                query = query.Where(r => r.IsApproved);
            }

            var reviews = await query
                .OrderByDescending(r => r.CreatedAt)
                .ToListAsync();

            // The list is already materialized, but the Select is lazy, so mapping runs only when
            // the caller enumerates the result.
            return reviews.Select(MapToDto);
        }

        public async Task<IEnumerable<ReviewDto>> GetReviewsByCustomerAsync(Guid customerId)
        {
            // Customer is not included, so CustomerDisplayName comes out as "Anonymous" for every
            // review in this list.
            var reviews = await _context.Reviews
                .Include(r => r.Product)
                .Include(r => r.ApprovedByUser)
                .Where(r => r.CustomerId == customerId && r.IsActive)
                .OrderByDescending(r => r.CreatedAt)
                .ToListAsync();

            return reviews.Select(MapToDto);
        }

        public async Task<IEnumerable<ReviewDto>> GetPendingReviewsAsync()
        {
            // Oldest first, so the longest-waiting reviews lead the moderation queue. A review
            // approved earlier and later set unapproved through UpdateReviewAsync shows up here
            // again.
            var reviews = await _context.Reviews
                .Include(r => r.Product)
                .Include(r => r.Customer)
                .Where(r => !r.IsApproved && r.IsActive)
                .OrderBy(r => r.CreatedAt)
                .ToListAsync();

            return reviews.Select(MapToDto);
        }

        // Review management methods

        public async Task<ReviewSummaryDto?> GetProductReviewSummaryAsync(Guid productId)
        {
            // A filtered Include loads only approved, active reviews into the product's
            // collection.
            var product = await _context.Products
                .Include(p => p.Reviews.Where(r => r.IsApproved && r.IsActive))
                .FirstOrDefaultAsync(p => p.Id == productId);

            if (product == null)
                return null;

            // The filter is applied again in memory, so other tracked reviews of this product that
            // EF attached to the collection do not leak into the counts.
            var reviews = product.Reviews.Where(r => r.IsApproved && r.IsActive).ToList();

            // Returning early avoids Average on an empty sequence, which throws. The star buckets
            // and LatestReviewDate stay at their defaults.
            if (!reviews.Any())
            {
                return new ReviewSummaryDto
                {
                    ProductId = productId,
                    ProductName = product.Name,
                    TotalReviews = 0,
                    ApprovedReviews = 0,
                    AverageRating = 0
                };
            }

            // The mean is rounded to one decimal below, for example ratings 5, 4, 4 give 13/3 =
            // 4.333..., which is stored as 4.3.
            var averageRating = reviews.Average(r => r.Rating);
            // Ratings outside 1 to 5 still count toward the total and the average, but fall into
            // no bucket.
            var ratingDistribution = new
            {
                FiveStars = reviews.Count(r => r.Rating == 5),
                FourStars = reviews.Count(r => r.Rating == 4),
                ThreeStars = reviews.Count(r => r.Rating == 3),
                TwoStars = reviews.Count(r => r.Rating == 2),
                OneStar = reviews.Count(r => r.Rating == 1)
            };

            // TotalReviews and ApprovedReviews are both the count of approved active reviews, so
            // the two are always equal here.
            return new ReviewSummaryDto
            {
                ProductId = productId,
                ProductName = product.Name,
                TotalReviews = reviews.Count,
                ApprovedReviews = reviews.Count,
                AverageRating = Math.Round(averageRating, 1),
                FiveStars = ratingDistribution.FiveStars,
                FourStars = ratingDistribution.FourStars,
                ThreeStars = ratingDistribution.ThreeStars,
                TwoStars = ratingDistribution.TwoStars,
                OneStar = ratingDistribution.OneStar,
                LatestReviewDate = reviews.Max(r => r.CreatedAt)
            };
        }

        /// <summary>
        /// Only active reviews count as existing, so a customer whose review was soft-deleted
        /// passes this check again.
        /// </summary>
        public async Task<CustomerReviewEligibilityDto> CheckReviewEligibilityAsync(Guid customerId, Guid productId)
        {
            // Check if customer has existing review for this product
            var existingReview = await _context.Reviews
                .FirstOrDefaultAsync(r => r.CustomerId == customerId && r.ProductId == productId && r.IsActive);

            // Check eligible orders (shipped orders containing this product)
            var eligibleOrderIds = await _context.Orders
                .Include(o => o.Items)
                .Where(o => o.CustomerId == customerId 
                    && o.Status == Enums.OrderStatus.Shipped 
                    && o.Items.Any(oi => oi.ProductId == productId))
                .Select(o => o.Id)
                .ToListAsync();

            // Both conditions must hold: at least one qualifying shipped order and no active
            // review.
            var canReview = eligibleOrderIds.Any() && existingReview == null;
            // The missing-order reason takes precedence. A customer with no shipped order and an
            // existing review gets the order message, and Reason is null when reviewing is
            // allowed.
            var reason = !eligibleOrderIds.Any() 
                ? "You must have a shipped order containing this product to leave a review"
                : existingReview != null 
                    ? "You have already reviewed this product"
                    : null;

            return new CustomerReviewEligibilityDto
            {
                CustomerId = customerId,
                ProductId = productId,
                CanReview = canReview,
                Reason = reason,
                EligibleOrderIds = eligibleOrderIds,
                HasExistingReview = existingReview != null,
                ExistingReviewId = existingReview?.Id
            };
        }

        public async Task<ReviewDto> CreateReviewAsync(CreateReviewDto createReviewDto)
        {
            // Check eligibility first
            var eligibility = await CheckReviewEligibilityAsync(createReviewDto.CustomerId, createReviewDto.ProductId);
            // The thrown message is the eligibility reason, so the caller sees why creation was
            // refused.
            if (!eligibility.CanReview)
            {
                throw new InvalidOperationException(eligibility.Reason ?? "Cannot create review");
            }

            // Verify order ownership and shipped status
            var order = await _context.Orders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == createReviewDto.OrderId 
                    && o.CustomerId == createReviewDto.CustomerId
                    && o.Status == Enums.OrderStatus.Shipped
                    && o.Items.Any(oi => oi.ProductId == createReviewDto.ProductId));

            // Eligibility only proves that some shipped order qualifies. This query ties the
            // supplied OrderId to the same customer, shipped status and product, so any other
            // order id is rejected.
            if (order == null)
            {
                throw new InvalidOperationException("Invalid order or product not found in shipped order");
            }

            // Create review
            var review = new Review
            {
                Id = Guid.NewGuid(),
                ProductId = createReviewDto.ProductId,
                CustomerId = createReviewDto.CustomerId,
                OrderId = createReviewDto.OrderId,
                Rating = createReviewDto.Rating,
                Title = createReviewDto.Title,
                Comment = createReviewDto.Comment,
                IsVerifiedPurchase = true, // Always true for order reviews
                IsApproved = false, // Requires admin approval
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // The new review is unapproved and so stays out of product listings and summaries
            // until ApproveReviewAsync runs.
            _context.Reviews.Add(review);
            // The save must finish before the reload below, which reads the row back by its new
            // Id.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Review created: {ReviewId} for product {ProductId} by customer {CustomerId}", 
                review.Id, createReviewDto.ProductId, createReviewDto.CustomerId);

            // Return with related data
            var createdReview = await _context.Reviews
                .Include(r => r.Product)
                .Include(r => r.Customer)
                .FirstAsync(r => r.Id == review.Id);

            // Product and Customer were loaded by the reload, so both names are filled.
            // ApprovedByUser is not loaded, so ApprovedByUsername is null.
            return MapToDto(createdReview);
        }

        /// <summary>
        /// Partial update: a null Rating, Title, Comment, IsApproved or IsActive leaves that field
        /// unchanged. Setting IsApproved here does not touch ApprovedAt or ApprovedByUserId.
        /// </summary>
        public async Task<bool> UpdateReviewAsync(Guid id, UpdateReviewDto updateReviewDto)
        {
            // FindAsync looks the review up by primary key and may return an instance this context
            // already tracks.
            var review = await _context.Reviews.FindAsync(id);
            if (review == null)
            {
                // A missing id is reported as false, not thrown, so callers can map it to a
                // not-found result.
                return false;
            }

            if (updateReviewDto.Rating.HasValue)
                review.Rating = updateReviewDto.Rating.Value;
            if (updateReviewDto.Title != null)
                review.Title = updateReviewDto.Title;
            if (updateReviewDto.Comment != null)
                review.Comment = updateReviewDto.Comment;
            if (updateReviewDto.IsApproved.HasValue)
                review.IsApproved = updateReviewDto.IsApproved.Value;
            if (updateReviewDto.IsActive.HasValue)
                review.IsActive = updateReviewDto.IsActive.Value;

            // UpdatedAt is refreshed even when the DTO supplies no fields.
            review.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            
            _logger.LogInformation("Review updated: {ReviewId}", id);
            return true;
        }

        public async Task<bool> ApproveReviewAsync(Guid id, Guid approvedByUserId)
        {
            var review = await _context.Reviews.FindAsync(id);
            if (review == null)
            {
                return false;
            }

            // IsActive is not checked, so an inactive review can be approved. Approving again
            // overwrites ApprovedAt and the approver.
            review.IsApproved = true;
            review.ApprovedAt = DateTime.UtcNow;
            review.ApprovedByUserId = approvedByUserId;
            review.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            
            _logger.LogInformation("Review approved: {ReviewId} by user {UserId}", id, approvedByUserId);
            return true;
        }

        public async Task<bool> DeleteReviewAsync(Guid id)
        {
            var review = await _context.Reviews.FindAsync(id);
            if (review == null)
            {
                return false;
            }

            // Soft delete: the row stays and only drops out of filtered queries. Calling it again
            // still returns true and refreshes UpdatedAt.
            review.IsActive = false;
            review.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            
            _logger.LogInformation("Review soft deleted: {ReviewId}", id);
            return true;
        }

        public async Task<bool> CanCustomerReviewProductAsync(Guid customerId, Guid productId)
        {
            // This runs the full eligibility check, with both queries, and keeps only the boolean.
            var eligibility = await CheckReviewEligibilityAsync(customerId, productId);
            return eligibility.CanReview;
        }

        // Private methods

        private static ReviewDto MapToDto(Review review)
        {
            // Navigation properties that were not loaded map to fallbacks: an empty product name,
            // "Anonymous" for the customer and a null approver name.
            return new ReviewDto
            {
                Id = review.Id,
                ProductId = review.ProductId,
                ProductName = review.Product?.Name ?? "",
                CustomerId = review.CustomerId,
                CustomerDisplayName = review.Customer?.TelegramDisplayName ?? "Anonymous",
                OrderId = review.OrderId,
                Rating = review.Rating,
                Title = review.Title,
                Comment = review.Comment,
                IsVerifiedPurchase = review.IsVerifiedPurchase,
                IsApproved = review.IsApproved,
                IsActive = review.IsActive,
                CreatedAt = review.CreatedAt,
                UpdatedAt = review.UpdatedAt,
                ApprovedAt = review.ApprovedAt,
                ApprovedByUsername = review.ApprovedByUser?.Username
            };
        }
    }
}
