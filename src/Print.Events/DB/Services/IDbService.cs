/*
 * Contract for storing and reading page totals per printer.
 */
using Print.Events.DB.Entities;
using Print.Events.Printer.Models;

namespace Print.Events.DB.Services;

public interface IDbService
{
    Task<PrinterInfo?> GetByIdAsync(string generatedId);

    Task AddPageAsync(PrinterSettings settings);
}
