/*
 * Reads, deletes and upserts persistent script variables through an Entity Framework context.
 * Every public method opens its own short-lived context from CreateContext. Each one finds the
 * target row through one shared lookup that picks its match fields by the variable's scope, and
 * disposes the context before returning. No state is kept between calls, so each call is its own
 * unit of work. Any exception is passed to HandleException, and whatever that returns is thrown
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using IpPbx.Configuration.Controller.Common;
using IpPbx.Configuration.Controller.Model.Extensions;
using IpPbx.Configuration.Model.Entities;
using IpPbx.Configuration.Model.Parameters;

namespace IpPbx.Configuration.Controller.Adapter
{
    public class ScriptingDataAdapter : Common.Controller
    {
        #region ctor

        public ScriptingDataAdapter()
        {

        }

        public ScriptingDataAdapter(string connectionString) : base(connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion ctor

        #region Components

        /// <summary>
        /// Returns the matching variable entity, or null when none matches. Change detection is
        /// turned off because this context is only read and then disposed.
        /// </summary>
        public PersistentScriptVariable GetPersistentScriptVariable(PersistentScriptVariableQueryParameters parameters)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return GetPersistentScriptVariableInternal(parameters, context);
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            } 
        }

        /// <summary>
        /// Returns true after removing and saving the matching row. Returns false when no row
        /// matches, and then nothing is written.
        /// </summary>
        public bool DeletePersistentScriptVariable(PersistentScriptVariableQueryParameters parameters)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var variableRecord = GetPersistentScriptVariableInternal(parameters, context);
                    if (variableRecord != null)
                    {
                        context.PersistentScriptVariables.Remove(variableRecord);
                        context.SaveChanges();
                        return true;
                    }

                    return false;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Yields only the Value of the match. The result is null both when no variable matches and
        /// when the stored value is null.
        /// </summary>
        public string GetPersistentScriptVariableValue(PersistentScriptVariableQueryParameters parameters)
        {
            try
            {
                using (var context = CreateContext())
                {
                    context.Configuration.AutoDetectChangesEnabled = false;
                    return GetPersistentScriptVariableInternal(parameters, context)?.Value;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }

        /// <summary>
        /// Chooses the match fields from the scope: Global matches Name and Namespace, User matches
        /// Name and UserId, Group matches Name and GroupId, and Script matches Name alone. For
        /// example, a User query with Name "x" and UserId 7 ignores GroupId and Namespace. An
        /// undefined scope value throws ArgumentOutOfRangeException, which the public callers route
        /// through HandleException. When several rows match, FirstOrDefault picks one with no
        /// ordering given.
        /// </summary>
        private static PersistentScriptVariable GetPersistentScriptVariableInternal(
            PersistentScriptVariableQueryParameters parameters, Common.IpPbxContext context)
        {
            switch (parameters.Scope)
            {
                case PersistentScriptVariableScope.Global:
                    return context.PersistentScriptVariables.FirstOrDefault(x =>
                        x.Name == parameters.Name && x.Scope == PersistentScriptVariableScope.Global &&
                        x.Namespace == parameters.Namespace);
                case PersistentScriptVariableScope.User:
                    return context.PersistentScriptVariables.FirstOrDefault(x =>
                        x.Name == parameters.Name && x.Scope == PersistentScriptVariableScope.User &&
                        x.UserId == parameters.UserId);
                case PersistentScriptVariableScope.Group:
                    return context.PersistentScriptVariables.FirstOrDefault(x =>
                        x.Name == parameters.Name && x.Scope == PersistentScriptVariableScope.Group &&
                        x.GroupId == parameters.GroupId);
                case PersistentScriptVariableScope.Script:
                    return context.PersistentScriptVariables.FirstOrDefault(x =>
                        x.Name == parameters.Name && x.Scope == PersistentScriptVariableScope.Script);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Works as an upsert. The lookup key is built from the incoming variable's own scope
        /// fields, so it finds the same row that a Get with those fields would.
        /// </summary>
        public PersistentScriptVariable PutPersistentScriptVariable(PersistentScriptVariable persistentVariable)
        {
            try
            {
                using (var context = CreateContext())
                {
                    var variableRecord = GetPersistentScriptVariableInternal(
                        new PersistentScriptVariableQueryParameters()
                        {
                            GroupId = persistentVariable.GroupId,
                            Name = persistentVariable.Name,
                            Scope = persistentVariable.Scope,
                            UserId = persistentVariable.UserId,
                            Namespace = persistentVariable.Namespace
                        }, context);
                    // An existing record is already tracked by this context, so its fields are
                    // updated in place while its Id and CreatedAt stay as stored.
                    if (variableRecord != null)
                    {
                        variableRecord.Value = persistentVariable.Value;
                        variableRecord.ModifiedAt = DateTime.UtcNow;
                        variableRecord.ModifiedByName = persistentVariable.ModifiedByName;
                        variableRecord.ModifiedByNumber = persistentVariable.ModifiedByNumber;
                        variableRecord.ModifiedAt = persistentVariable.ModifiedAt;
                    }
                    else
                    {
                        // A new record is added with Id reset to 0, so an Id sent by the caller is
                        // not carried into the insert. CreatedAt is filled with the UTC time only
                        // when the caller left it unset.
                        persistentVariable.Id = 0;
                        if (!persistentVariable.CreatedAt.HasValue)
                        {
                            persistentVariable.CreatedAt = DateTime.UtcNow;
                        }

                        variableRecord = context.PersistentScriptVariables.Add(persistentVariable);
                    }

                    context.SaveChanges();
                    // Returns the tracked existing record. For an insert it returns the same
                    // object that was passed in, since DbSet.Add returns the entity it was given.
                    return variableRecord;
                }
            }
            catch (Exception e)
            {
                throw HandleException(e);
            }
        }
        #endregion Components
    }
}
