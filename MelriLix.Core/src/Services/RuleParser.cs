/*
 * Compiles a rule into a delegate that tests one element. It builds an expression tree that ANDs
 * one check per required parameter with optional inclusive bounds on the rule's Parameter. Unlike
 * the checks in RuleEngine, it reads only the Parameters dictionary and has no fallback to typed
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using MelriLix.Core.Models;
using MelriLix.Core.Rules;

namespace MelriLix.Core.Services
{
    public class RuleParser
    {
        /// <summary>
        /// Each call builds and compiles a new delegate, which can then be applied to any number of
        /// elements.
        /// </summary>
        public Func<BimElement, bool> CompileRule(RuleDefinition rule)
        {
            var elementParam = Expression.Parameter(typeof(BimElement), "element");
            var body = BuildExpression(elementParam, rule);
            return Expression.Lambda<Func<BimElement, bool>>(body, elementParam).Compile();
        }

        private Expression BuildExpression(ParameterExpression elementParam, RuleDefinition rule)
        {
            // Starts from true so each check can be ANDed on. A rule with no required parameters
            // and no bounds accepts every element.
            Expression expression = Expression.Constant(true);

            // Vérification des paramètres requis
            foreach (var requiredParam in rule.RequiredParameters ?? new List<string>())
            {
                // The method comes from Dictionary<string, object>, so Parameters must be of that
                // type for the tree to build.
                var hasParamExpr = Expression.Call(
                    Expression.Property(elementParam, "Parameters"),
                    typeof(Dictionary<string, object>).GetMethod("ContainsKey"),
                    Expression.Constant(requiredParam));

                expression = Expression.AndAlso(expression, hasParamExpr);
            }

            // Vérification des valeurs numériques
            if (rule.MinValue.HasValue || rule.MaxValue.HasValue)
            {
                var paramValue = GetParameterValueExpression(elementParam, rule.Parameter);
                // AndAlso short-circuits, so this key check keeps the indexer from running when
                // Parameter is absent.
                expression = Expression.AndAlso(expression, Expression.Call(
                    Expression.Property(elementParam, "Parameters"),
                    typeof(Dictionary<string, object>).GetMethod("ContainsKey"),
                    Expression.Constant(rule.Parameter)));
                
                if (rule.MinValue.HasValue)
                {
                    var minCheck = Expression.GreaterThanOrEqual(
                        paramValue,
                        Expression.Constant(rule.MinValue.Value));
                    expression = Expression.AndAlso(expression, minCheck);
                }

                if (rule.MaxValue.HasValue)
                {
                    var maxCheck = Expression.LessThanOrEqual(
                        paramValue,
                        Expression.Constant(rule.MaxValue.Value));
                    expression = Expression.AndAlso(expression, maxCheck);
                }
            }

            return expression;
        }

        private Expression GetParameterValueExpression(ParameterExpression elementParam, string parameterName)
        {
            var parametersProperty = Expression.Property(elementParam, "Parameters");
            var getItemMethod = typeof(Dictionary<string, object>).GetProperty("Item").GetMethod;
            var valueExpr = Expression.Call(parametersProperty, getItemMethod, Expression.Constant(parameterName));
            // Converting object to double unboxes, so the stored value must be a boxed double. An
            // int or string there throws when the delegate runs.
            return Expression.Convert(valueExpr, typeof(double));
        }
    }
}
