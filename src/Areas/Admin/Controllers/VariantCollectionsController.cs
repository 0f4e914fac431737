/*
 * Admin-only create, list, edit and delete pages for variant collections, with all data access
 * delegated to IVariantCollectionService. GET actions render views. POST actions require an
 * anti-forgery token and redirect to Index once the service call finishes. Edit copies an existing
 * collection into an update DTO and passes the collection id to the view separately through
 * ViewData.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LittleShop.DTOs;
using LittleShop.Services;

namespace LittleShop.Areas.Admin.Controllers
{
    [Area("Admin")]
    [Authorize(Policy = "AdminOnly")]
    public class VariantCollectionsController : Controller
    {
        private readonly IVariantCollectionService _variantCollectionService;

        public VariantCollectionsController(IVariantCollectionService variantCollectionService)
        {
            _variantCollectionService = variantCollectionService;
        }

        // GET: Admin/VariantCollections
        public async Task<IActionResult> Index()
        {
            var collections = await _variantCollectionService.GetAllVariantCollectionsAsync();
            return View(collections);
        }

        // GET: Admin/VariantCollections/Create
        public IActionResult Create()
        {
            return View(new CreateVariantCollectionDto());
        }

        // POST: Admin/VariantCollections/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(CreateVariantCollectionDto model)
        {
            // An invalid model re-renders the form with the posted values and validation errors,
            // without calling the service.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            // The created collection returned by the service is not used; the user is sent back to
            // the list.
            await _variantCollectionService.CreateVariantCollectionAsync(model);
            return RedirectToAction(nameof(Index));
        }

        // GET: Admin/VariantCollections/Edit/5
        public async Task<IActionResult> Edit(Guid id)
        {
            var collection = await _variantCollectionService.GetVariantCollectionByIdAsync(id);
            // An unknown id gives 404 before any form is built.
            if (collection == null)
            {
                return NotFound();
            }

            // Only Name, PropertiesJson and IsActive are copied into the edit form.
            var editModel = new UpdateVariantCollectionDto
            {
                Name = collection.Name,
                PropertiesJson = collection.PropertiesJson,
                IsActive = collection.IsActive
            };

            // The id travels beside the DTO, since the form model carries only the editable
            // fields.
            ViewData["CollectionId"] = id;
            return View(editModel);
        }

        // POST: Admin/VariantCollections/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(Guid id, UpdateVariantCollectionDto model)
        {
            if (!ModelState.IsValid)
            {
                // ViewData does not survive between requests, so the id is set again when the form
                // is redisplayed.
                ViewData["CollectionId"] = id;
                return View(model);
            }

            // A false result from the service is answered with 404. Exceptions are not caught in
            // this controller.
            var success = await _variantCollectionService.UpdateVariantCollectionAsync(id, model);
            if (!success)
            {
                return NotFound();
            }

            return RedirectToAction(nameof(Index));
        }

        // POST: Admin/VariantCollections/Delete/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(Guid id)
        {
            // Whatever the service returns is not checked; the action redirects to Index
            // afterward.
            await _variantCollectionService.DeleteVariantCollectionAsync(id);
            return RedirectToAction(nameof(Index));
        }
    }
}
