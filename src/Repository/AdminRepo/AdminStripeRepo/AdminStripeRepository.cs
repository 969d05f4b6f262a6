/*
 * Keeps the payment keys in one PaymentSetting record. GetSettings returns the first row, and
 * CreateOrUpdateSettings either inserts a row with a new Guid when the table is empty or
 * overwrites both keys on the first row it finds.
 */
using DataLayer.Dtos.AdminDtos.AdminStripeDto;
using DataLayer.Models;
using DataLayer.Utils;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace DataLayer.Repository.AdminRepo.AdminStripeRepo
{
    public class AdminStripeRepository: IAdminStripeRepository
    {
        private readonly PrmsDbContext _context;
        public AdminStripeRepository(PrmsDbContext context)
        {
            _context = context;

        }

        public async Task<ResponseType> GetSettings()
        {
            // With no row stored, this still returns 200, with Data set to null.
            PaymentSetting settings = await _context.PaymentSettings.FirstOrDefaultAsync();
            return new ResponseType()
            {
                StatusCode = StatusCodes.Status200OK,
                Title = "Data found.",
                Data = settings
            };
        }

        public async Task<ResponseType> CreateOrUpdateSettings(StripeSettingsDto stripeSettingsDto)
        {
            try
            {
                // Only the first row is read or written, so the table is treated as holding a
                // single settings record.
                PaymentSetting paymentSetting = await _context.PaymentSettings.FirstOrDefaultAsync();
                if (paymentSetting == null)
                {
                    paymentSetting = new PaymentSetting();
                    paymentSetting.Id = Guid.NewGuid();
                    paymentSetting.PublicKey = stripeSettingsDto.PublicKey;
                    paymentSetting.SecretKey = stripeSettingsDto.SecretKey;
                    _context.PaymentSettings.Add(paymentSetting);
                }
                else
                {
                    paymentSetting.PublicKey = stripeSettingsDto.PublicKey;
                    paymentSetting.SecretKey = stripeSettingsDto.SecretKey;
                    // UpdatedAt is stamped only on this update branch; a newly inserted row does
                    // not get it set here.
                    paymentSetting.UpdatedAt = DateTime.UtcNow;
                }
                await _context.SaveChangesAsync();
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Settings saved successfully."
                };
            }
            catch (Exception ex)
            {
                // The exception message becomes the Title of a 500 response.
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }
    }
}
