/*
 * Handles subscription billing for an account: it lists packages and marks the active one, charges
 * a card for a plan through the Stripe service, records the payment, and reads back payment
 * history and the latest plan. Each method maps the acting user to the account owner, using
 * ParentId when set and the user's own Id otherwise, and stores and reads payments and billing
 * info under that owner. ChoosePlan runs inside a database transaction. It checks the card type
 * and expiry, makes a transaction number, charges through ProcessStripePayment, then writes a
 * Payment and inserts or updates the owner's BillingInfo before committing. Exceptions caught in
 * each public method's try block come back as a ResponseType with status 500 and the exception
 * message.
 */
using AutoMapper;
using DataLayer.Configurations;
using DataLayer.Configurations.CheckCardType;
using DataLayer.Contracts;
using DataLayer.Dtos.BillingDtos;
using DataLayer.Dtos.PackageDto;
using DataLayer.EmailConfigurations;
using DataLayer.EmailTemplatesHTML;
using DataLayer.Models;
using DataLayer.Models.Stripe;
using DataLayer.Utils;
using DataLayer.Utils.TokenClaims;
using GarsaLia.Configurations;
using GarsaLia.Models;
using GarsaLia.Models.PrmsPrmsDbContext;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Serilog;
using System.Security.Cryptography;

namespace DataLayer.Repository.BillingRepo
{
    /// <summary>
    /// Reads and writes go through one PrmsDbContext. Users are identified either by a passed
    /// userId (ViewAllPackages, ChoosePlan) or by the id taken from the JWT (BillingHistory,
    /// ActiveBilling).
    /// </summary>
    public class BillingRepository : IBillingRepository
    {
        /// <summary>
        /// ChoosePlan opens its transaction on this context, so every query and SaveChangesAsync
        /// made on it during that call belongs to the transaction.
        /// </summary>
        private readonly PrmsDbContext _context;
        private readonly IMapper _mapper;
        /// <summary>
        /// Only BillingHistory and ActiveBilling use this, to get the current user's id from the
        /// token.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        private readonly IStripeAppService _stripeAppService;
        private readonly IEmailServices _emailServices;

        public BillingRepository(PrmsDbContext context, IMapper mapper, IJwtToken jwtToken, IStripeAppService stripeAppService
            ,IEmailServices emailServices)
        {
            _context = context;
            _mapper = mapper;
            _jwtToken = jwtToken;
            _stripeAppService = stripeAppService;
            _emailServices = emailServices;
        }
        /// <summary>
        /// If userId matches no user, FindAsync yields null and reading ParentId throws. The catch
        /// below turns that into a 500 response.
        /// </summary>
        public async Task<ResponseType> ViewAllPackages(Guid userId)
        {
            try
            {
                var UserData=await _context.Users.FindAsync(userId);
                var parentId = UserData.ParentId ?? UserData.Id;

                // Only the owner's most recent payment by CreatedAt decides the active plan. An
                // older payment that is still running is not looked at.
                var latestPayment = await _context.Payments
                 .Where(p =>p.UserId == parentId)
                 .OrderByDescending(p => p.CreatedAt)
                 .FirstOrDefaultAsync();

                // Every package is loaded and mapped, then split into monthly and yearly lists.
                // Packages of any other PackageType appear in neither list.
                var list = await _context.Packages.ToListAsync();
                //Mapping list
                var datalist = _mapper.Map<List<ViewAllPackagesDto>>(list);

                //For seperation of monthly and yearly
                var monthlyData = datalist.Where(x => x.PackageType == PackageType.Monthly).ToList();
                var yearlyData = datalist.Where(x => x.PackageType == PackageType.Yearly).ToList();
                // Declared as object because it holds either an empty string or the payment's
                // PackageId. The empty string is what callers get when there is no payment or the
                // latest one has ended.
                object packageId = string.Empty;
                if(latestPayment != null) {

                    // A payment whose EndDate is already past counts as no active plan, so
                    // ActivePlanId stays empty.
                    packageId = latestPayment.EndDate < DateTime.Now ? string.Empty : latestPayment.PackageId;

                }
                
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status200OK,
                    Title = "Packages found.",
                    Data = new
                    {
                        MonthlyPlan = monthlyData,
                        YearlyPlan = yearlyData,
                        ActivePlanId = packageId
                    }
                };
            }
            catch (Exception ex)
            {
                Log.Information("************* Billing Repo");
                Log.Debug(ex.Message);
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }
        /// <summary>
        /// Returns false only when the date is more than ten years after now. Past and near dates
        /// all pass. Example: an expiry of 01/45 becomes 1 Jan 2045 and fails whenever that is
        /// beyond now plus ten years.
        /// </summary>
        private static bool IsDateValid(DateTime DToDate)
        {
            DateTime DFromDate = DateTime.Now;
            DateTime DMaxDate = DFromDate.AddYears(10);

            // Checking whether date is greater than maximum date or not >>> DMaxDate

            if (DToDate > DMaxDate)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Order matters here. Inputs are validated first, then Stripe is charged, and only after
        /// that are rows written. The database transaction covers just the Payment and BillingInfo
        /// writes.
        /// </summary>
        public async Task<ResponseType> ChoosePlan(SubscribePlanDto subscribePlanDto, Guid userId, CancellationToken cancellationToken)
        {
            await using (var transaction = _context.Database.BeginTransaction())
            {
                try
                {
                    //Dividing Plan to get specifically required values
                    var cardType = DataLayer.Configurations.CheckCardType.Card.FindCardType(subscribePlanDto.CardNumber);
                    // The card type enum is compared by its name. A number that FindCardType
                    // cannot classify stops the call with 409 before any other work.
                    var card = cardType.ToString();

                    if(card == "UnKnownCardType")
                    {
                        await transaction.RollbackAsync();
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status409Conflict,
                            Title = "Invalid card type! Please provide a valid card number."
                        };
                    }

                    // Expects "MM/YY". For example "08/27" gives month 8 and year 27, which is
                    // read as 2027-08-01.
                    var parts = subscribePlanDto.ExpirationDate.Split('/');

                    // If the string does not split into two integers, no date check runs and
                    // processing continues. A parsed month outside 1–12 makes the DateTime
                    // constructor throw, which the outer catch turns into a rollback and 500.
                    if (parts.Length == 2 && int.TryParse(parts[0], out int month) && int.TryParse(parts[1], out int year))
                    {
                        if (IsDateValid(new DateTime(2000 + year, month, 1)))
                        {
                            Console.WriteLine("Date is valid.");

                        }
                        else { 
                            return new ResponseType()
                            {
                                StatusCode = StatusCodes.Status409Conflict,
                                Title = "Invalid date format."
                            };
                        }
                    }
                    // Generated before the user and plan lookups, so an id is made even when those
                    // lookups later fail.
                    var transactionId =await GenerateUniqueTransactionIdAsync();
                    var user = await _context.Users.FindAsync(userId);

                    // parentId is null only when the user was not found, a case handled by the
                    // else branch below.
                    var parentId = user?.ParentId ?? user?.Id;

                    if (user != null)
                    {
                        var plan = await _context.Packages.FindAsync(subscribePlanDto.PlanId);
                        if (plan != null)
                        {
                            // On success ProcessStripePayment writes StripeCustomerId and
                            // StripePaymentId into subscribePlanDto. The Payment initializer below
                            // reads them, so this call must come first.
                            var isStripeSuccess=await ProcessStripePayment(subscribePlanDto,cancellationToken,user,plan.Amount);

                            if (isStripeSuccess) {
                                //Entering the payment info
                                var payment = new Payment
                                {
                                    Amount = plan.Amount,
                                    StartDate = DateTime.UtcNow,
                                    EndDate =(plan.PackageType == PackageType.Monthly ? DateTime.UtcNow.AddDays(30) : DateTime.UtcNow.AddDays(365)),
                                    Status = GarsaLia.Configurations.PaymentStatuses.Paid,
                                    PackageId = plan.Id,
                                    UserId =parentId == null ? user.Id : (Guid)parentId,
                                    TransactionId=transactionId,
                                    CardLastFourDigits= Convert.ToInt32(GetLastDigits(subscribePlanDto.CardNumber,4)),
                                    CardType=card,
                                    StripeCustomerId=subscribePlanDto.StripeCustomerId,
                                    StripeTransactionId=subscribePlanDto.StripePaymentId
                                };
                                // The Payment above stores the last four digits as an int. Leading
                                // zeros are dropped, so "…0042" is stored as 42. Text of four
                                // characters or fewer (returned as-is) or fewer than four
                                // (returned as "Invalid Card Number") is not numeric, so
                                // Convert.ToInt32 throws and the catch rolls back.
                                _context.Payments.Add(payment);
                                //adding the billing Info
                                var billing = await _context.BillingInfos.FirstOrDefaultAsync(x=>x.UserId==parentId);
                                if (billing != null)
                                {
                                    billing.Country = subscribePlanDto.Country;
                                    billing.CardHolderName = subscribePlanDto.CardHolderName;
                                    billing.CardNumber = subscribePlanDto.CardNumber;
                                    billing.State = subscribePlanDto.State;
                                    billing.Address1 = subscribePlanDto.Address1;
                                    billing.Address2 = subscribePlanDto.Address2;

                                    // Re-parses the same parts and reuses the month and year
                                    // variables from the earlier check. Without two integers, the
                                    // stored ExpirationDate is left unchanged.
                                    if (parts.Length == 2 && int.TryParse(parts[0], out month) && int.TryParse(parts[1], out year))
                                    {
                                        billing.ExpirationDate = new DateTime(2000 + year, month, 1); 
                                    }
                                    // A non-numeric Cvv makes Convert.ToInt32 throw, which sends
                                    // the call to the rollback in the outer catch.
                                    billing.Cvv = Convert.ToInt32(subscribePlanDto.Cvv);
                                    billing.City = subscribePlanDto.City;
                                    _context.BillingInfos.Update(billing);
                                }

                                else
                                {
                                    var billinfo = new BillingInfo
                                    {
                                        Country = subscribePlanDto.Country,
                                        CardHolderName = subscribePlanDto.CardHolderName,
                                        CardNumber = subscribePlanDto.CardNumber,
                                        State = subscribePlanDto.State,
                                        Address1 = subscribePlanDto.Address1,
                                        Address2 = subscribePlanDto.Address2,
                                        UserId =parentId==null? user.Id: (Guid)parentId
                                    };

                                    // As in the update branch, the expiry is set only when parts
                                    // parses. Otherwise the new row keeps the default DateTime.
                                    if (parts.Length == 2 && int.TryParse(parts[0], out month) && int.TryParse(parts[1], out year))
                                    {
                                        billinfo.ExpirationDate = new DateTime(2000 + year, month, 1);
                                    }
                                    billinfo.Cvv = Convert.ToInt32(subscribePlanDto.Cvv);
                                    billinfo.City = subscribePlanDto.City;
                                    _context.BillingInfos.Add(billinfo);

                                }
                                // Saves the Payment and BillingInfo inside the open transaction.
                                // They are committed only at CommitAsync further down.
                                await _context.SaveChangesAsync();
                                // Any exception while building or starting the confirmation email
                                // is swallowed, so a completed charge still returns success.
                                try
                                {
                                    var paymentSuccessTemplate = EmailTemplatesHTML.PaymentSuccessTemplate.GetTemplate();
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[plan]]", plan.PackageName);
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[transactionid]]", transactionId.ToString());
                                    // Shows the card type and the number's last four characters.
                                    // Substring throws if the number is shorter than four
                                    // characters.
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[cardtype]]", card + " " + subscribePlanDto.CardNumber.Substring(subscribePlanDto.CardNumber.Length - 4, 4));
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[username]]", user.FirstName);
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[email]]", user.Email);
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[amount]]", plan.Amount.ToString());
                                    paymentSuccessTemplate = paymentSuccessTemplate.Replace("[[mobile]]", user.Phone);
                                    _emailServices.SendEmailAsync(user.Email, "Payment Successfull", paymentSuccessTemplate);
                                }
                                catch(Exception)
                                {

                                }
                                // This summary is returned to the caller as the response Data.
                                // AmountPaid is the plan amount with a "$ " prefix.
                                var data = new PaymentSuccessfullDto()
                                {
                                    TransactionId=transactionId,
                                    PaymentType=card+" "+subscribePlanDto.CardNumber.Substring(subscribePlanDto.CardNumber.Length - 4,4),
                                    RecipientName=user.FirstName+" "+user.LastName,
                                    MobileNumber=user.Phone,
                                    Email=user.Email,
                                    AmountPaid="$ "+plan.Amount

                                };
                                // The commit comes after the email and DTO steps. An exception in
                                // those steps still reaches the outer catch and rolls back.
                                await transaction.CommitAsync();
                                return new ResponseType()
                                {
                                    StatusCode = StatusCodes.Status200OK,
                                    Title = $"{plan.PackageName} plan subscribed successfully.",
                                    Data = data
                                };
                            }
                            else
                            {
                                // Reached when Stripe returned no customer id or no payment id.
                                // Nothing has been written yet, and the caller gets 404.
                                await transaction.RollbackAsync();
                                return new ResponseType()
                                {
                                    StatusCode = StatusCodes.Status404NotFound,
                                    Title = "Error while processing payment."
                                };
                            }

                        }
                        else
                        {
                            await transaction.RollbackAsync();
                            return new ResponseType()
                            {
                                StatusCode = StatusCodes.Status404NotFound,
                                Title = "Package not found."
                            };
                        }
                    }
                    else
                    {
                        await transaction.RollbackAsync();
                        return new ResponseType()
                        {
                            StatusCode = StatusCodes.Status404NotFound,
                            Title = "User not found."
                        };
                    }

                }
                catch (Exception ex)
                {
                    // Any exception in the steps above ends here. The rollback discards unsaved or
                    // uncommitted Payment and BillingInfo changes.
                    await transaction.RollbackAsync();
                   
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status500InternalServerError,
                        Title = ex.Message
                    };
                }
            }
        }
        /// <summary>
        /// Creates a Stripe customer carrying the card, then charges that customer. It returns true
        /// only when both calls give non-blank ids, and stores those ids in the DTO for ChoosePlan.
        /// </summary>
        private async Task<bool> ProcessStripePayment(SubscribePlanDto subscribePlanDto, CancellationToken cancellationToken,User user,decimal amount)
        {
            //Add the customer to stripe
            var addStripeCustomer = new AddStripeCustomer(user.Email, subscribePlanDto.CardHolderName, new AddStripeCard(subscribePlanDto.CardHolderName, subscribePlanDto.CardNumber, subscribePlanDto.ExpirationDate.Split("/")[1], subscribePlanDto.ExpirationDate.Split("/")[0], subscribePlanDto.Cvv));
            // The card is built from the text after the slash in ExpirationDate, then the text
            // before it. An expiry with no slash makes Split("/")[1] throw, which ChoosePlan's
            // catch handles.
            var stripeCustomer = await _stripeAppService.AddStripeCustomerAsync(addStripeCustomer, cancellationToken);
            // A blank customer id ends the attempt with false before any charge is requested.
            if (!string.IsNullOrWhiteSpace(stripeCustomer.CustomerId))
            {
                subscribePlanDto.StripeCustomerId = stripeCustomer.CustomerId;

                // The amount is sent in cents, in "Usd": 19.99 becomes 1999. The cast truncates,
                // so 19.999 also becomes 1999.
                var addStripePayment = new AddStripePayment(stripeCustomer.CustomerId, user.Email, "Package subscribed successfully.", "Usd", (long)(amount * 100));
                var stripeTransaction = await _stripeAppService.AddStripePaymentAsync(addStripePayment, cancellationToken);
                if (!string.IsNullOrWhiteSpace(stripeTransaction.PaymentId))
                {
                    subscribePlanDto.StripePaymentId = stripeTransaction.PaymentId;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Draws random ids until none matches an existing Payment.TransactionId. Each attempt
        /// costs one database query.
        /// </summary>
        private async Task<long> GenerateUniqueTransactionIdAsync()
        {
            long transactionId;
            do
            {
                transactionId = GenerateTransactionId();
            } while (await _context.Payments.AnyAsync(x => x.TransactionId == transactionId));

            return transactionId;
        }
        private long GenerateTransactionId()
        {
            // The range gives a ten-digit id from 1000000000 to 9999999999. The upper bound is
            // exclusive.
            return GenerateRandomLong(1000000000, 10000000000);
        }
        /// <summary>
        /// The remainder of a random long modulo the span lies strictly between −span and span, so
        /// Math.Abs cannot overflow. Adding min then places the result in [min, max). Example: a
        /// remainder of −5 becomes 5, plus 1000000000 gives 1000000005.
        /// </summary>
        private static long GenerateRandomLong(long min, long max)
        {
            byte[] buf = new byte[8];
            RandomNumberGenerator.Fill(buf);
            return Math.Abs(BitConverter.ToInt64(buf, 0) % (max - min)) + min;
        }

        /// <summary>
        /// Returns the last numberOfDigits characters as they are, whether or not they are digits.
        /// Shorter input returns the text "Invalid Card Number".
        /// </summary>
        private static string GetLastDigits(string cardNumber, int numberOfDigits)
        {
            if (cardNumber.Length >= numberOfDigits)
            {
                int startIndex = cardNumber.Length - numberOfDigits;
                return cardNumber.Substring(startIndex);
            }
            else
            {
                return "Invalid Card Number";
            }
        }

        /// <summary>
        /// pageNo is zero-based. Example: pageNo 1 and pageSize 10 skip 10 rows. With 25 payments,
        /// hasNext is 25 &gt; 20 (true), hasPrevious is true, and totalPages is ceil(2.5) = 3.
        /// </summary>
        public async Task<ResponseType> BillingHistory(int pageNo, int pageSize)
        {
            try
            {
                // Get user infromation
                var userId = _jwtToken.ExtractUserId();
                var userData = await _context.Users.FindAsync(userId);
                var parentId = userData.ParentId ?? userData.Id;
                // The same ordered query is used both for the count and for the page, so both see
                // the owner's payments, newest first, with Package loaded.
                var query = _context.Payments.Where(p => p.UserId == parentId).OrderByDescending(p => p.CreatedAt).Include(p => p.Package);

                // Calculate the range of billing histories to fetch
                int startIndex = pageNo * pageSize;
                // Count runs synchronously as its own database query before the page is fetched.
                int totalCount = query.Count();
                bool hasNext = totalCount > startIndex + pageSize;
                bool hasPrevious = pageNo > 0;
                int totalPages =(int) Math.Ceiling((double) totalCount / pageSize);
                var billingHistory = await query
                    .Skip(startIndex)
                    .Take(pageSize)
                    .ToListAsync();

                // An empty page gives 404. This covers an owner with no payments and a pageNo
                // beyond the last page.
                if (billingHistory.Count > 0)
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status200OK,
                        Title = "Billing histories fetched successfully",
                        Data = new 
                        {
                            hasNext = hasNext,
                            hasPrevious = hasPrevious,
                            pageNo = pageNo,
                            totalCount = totalCount,
                            totalPages= totalPages,
                            records= billingHistory
                        }
                };
                }
                else
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "No record found."
                    };
                }
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }

        }

        /// <summary>
        /// Reports the owner's most recent payment whether or not its EndDate has passed. It
        /// answers "No active billing found" only when the owner has no payment at all.
        /// </summary>
        public async Task<ResponseType> ActiveBilling()
        {
            try
            {
                var response = new ActiveBillingDto();

                var userId = _jwtToken.ExtractUserId();
                // An id from the token that matches no user gives 404 "User not found", not an
                // exception.
                var user = await _context.Users.Include(u => u.Billing).Where(u => u.Id == userId).FirstOrDefaultAsync();
                if (user != null)
                {
                    var parentId = user.ParentId ?? user.Id;
                    // User and its Billing are loaded through the payment. Since payments are
                    // stored under the owner, data.User is the owner and the card details come
                    // from the owner's BillingInfo.
                    var data = await _context.Payments.Where(p => p.UserId == parentId).OrderByDescending(p => p.CreatedAt).Include(p => p.Package).Include(p => p.User).ThenInclude(u=>u.Billing).FirstOrDefaultAsync();
                    if (data!= null)
                    {
                        response.PlanName = data.Package.PackageName;
                        response.Amount = $"$ {data.Amount}";
                        response.duration = data.Package.PackageType == PackageType.Monthly ? "Monthly" : "Yearly";
                        response.cardType = data.CardType;
                        response.LastFourDigits = data.CardLastFourDigits;
                        // ExpirationDate here is the plan's end date in MM/dd/yyyy form. The
                        // card's own expiry is reported separately below as MM/yy.
                        response.ExpirationDate = data.EndDate.ToString("MM/dd/yyyy");
                        // If the owner has no BillingInfo row, data.User.Billing is null, the
                        // access throws, and the catch returns 500.
                        response.CardHolderName = data.User.Billing.CardHolderName;
                        response.CardExpiry = data.User.Billing.ExpirationDate.ToString("MM/yy");

                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status200OK,
                            Title = "Active billing fetched successfully",
                            Data = response
                        };
                    }
                    else
                    {
                        return new ResponseType
                        {
                            StatusCode = StatusCodes.Status404NotFound,
                            Title = "No active billing found."
                        };
                    }
                }
                else
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Title = "User not found."
                    };
                }
                
                
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Title = ex.Message
                };
            }
        }
    }
}
