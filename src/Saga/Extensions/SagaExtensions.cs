/*
 * Helpers for the saga persistence layer. They produce a short type name used as a step's name,
 * and rename tables, columns, keys, foreign keys and indexes of an EF Core model to snake_case
 * through ToSnakeCase.
 */
using System;
using System.Text.RegularExpressions;
using dalrimex.Bus.Saga.Persistence;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Bus.Saga.Extensions;

public static partial class SagaExtensions
{
    public static string? GetFullNameWithoutNamespace(this Type type)
    {
        // Keeps the text after the last dot, so a nested type "Ns.Outer+Inner" yields
        // "Outer+Inner"; a type whose FullName is null yields null.
        var split = type.FullName?.Split(".");

        return split?[^1];
    }

    internal static ModelBuilder ApplyPostgresNamingConventions(this ModelBuilder modelBuilder)
    {
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            entity.SetTableName(entity.GetTableName()?.ToSnakeCase());
            foreach (var property in entity.GetProperties()) property.SetColumnName(property.Name.ToSnakeCase());

            foreach (var key in entity.GetKeys()) key.SetName(key.GetName()?.ToSnakeCase());

            foreach (var foreignKey in entity.GetForeignKeys())
                foreignKey.SetConstraintName(foreignKey.GetConstraintName()?.ToSnakeCase());

            foreach (var index in entity.GetIndexes()) index.SetDatabaseName(index.GetDatabaseName()?.ToSnakeCase());
        }

        return modelBuilder;
    }

    internal static string? ToSnakeCase(this string? input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // Leading underscores are copied unchanged and left out of the conversion.
        var startUnderscores = StartUnderscoresRegex().Match(input);

        // An underscore is inserted only where a lowercase letter or digit precedes an uppercase
        // one, so "__Page2Number" becomes "__page2_number" and "HTTPServer" becomes "httpserver".
        return startUnderscores + SnakeCaseRegex().Replace(input[startUnderscores.Length..], "$1_$2").ToLowerInvariant();
    }

    [GeneratedRegex("^_+")]
    private static partial Regex StartUnderscoresRegex();

    [GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial Regex SnakeCaseRegex();
}
