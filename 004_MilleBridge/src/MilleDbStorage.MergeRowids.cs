/*
 * Carries out the database side of merging two patient records, and adds a few standalone reads
 * and one update for the same storage class. The private merge helpers take an open connection and
 * transaction from the caller. They issue parameterised UPDATE and DELETE statements against a
 * named table and the tables that hang off it (cart_immagini images, cart_accert children,
 * cart_mlocal and cart_virtual), so their changes commit or roll back with the caller's
 * transaction. Patient codes reach them in hex and are converted with HexToString before binding.
 * Most swap and move statements stamp data_upd and time_last with the caller's merge start time.
 * Each private helper logs and rethrows on failure, so its bool result is true whenever it
 * returns.
 */
using Beans;
using Eu.Teltaza.MilleCommons.Beans.Beans;
using MilleBridge.DBModel;
using Elvetia.SqlFilter;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace MilleBridge
{
    public partial class MilleDbStorage : BaseDao, IDisposable
    {
        /// <summary>
        /// Exchanges the keys of the master row and the slave row of tabella, then makes the linked
        /// cart_immagini rows follow the same exchange. For cart_accert and cart_vaccini it also
        /// renames and relinks child rows. Every command runs in the caller's transaction, and the
        /// method either returns true or throws.
        /// </summary>
        private bool db_cambia_rowid(DbConnection conn, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, string rowidmaster, string rowidslave, DateTime timeStartMerge, string tabella)
        {
            bool vRet = false;
            try
            {
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.Transaction = trans;
                    // tabella is spliced into the text as a table name rather than bound. The
                    // WHERE limits the update to rows whose rowid is one of the two values, so the
                    // CASE without ELSE always matches. Example with master code M, slave code S
                    // and rowids RM and RS: row (M, RM) becomes (M, RS) and row (S, RS) becomes
                    // (S, RM).
                    string sql = "UPDATE " + tabella + " SET data_upd=@time_last_merge, time_last = @time_last_merge, rowid = (CASE WHEN rowid=@rowid_master THEN @rowid_slave WHEN rowid = @rowid_slave THEN @rowid_master END)  WHERE rowid IN (@rowid_slave,@rowid_master) and  codice IN (@codice_slave,@codice_master)";
                    comm.CommandText = sql;
                    // The five parameters bound here stay on comm and serve every later statement,
                    // including those in the cart_accert and cart_vaccini branches.
                    BaseDao.AddParameter(comm, "@rowid_master", DbType.String, rowidmaster);
                    BaseDao.AddParameter(comm, "@rowid_slave", DbType.String, rowidslave);
                    BaseDao.AddParameter(comm, "@codice_master", DbType.String, pazienteHexMaster.HexToString());
                    BaseDao.AddParameter(comm, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                    BaseDao.AddParameter(comm, "@time_last_merge", DbType.DateTime, timeStartMerge);
                    // When tabella is cart_immagini the two main-table swaps are not run, and only
                    // the cart_immagini statements below, filtered by tabella, touch image rows.
                    if (!typeof(cart_immagini).Name.Equals(tabella))
                    {
                        comm.ExecuteNonQuery();
                    }

                    // This is the second half of the swap and uses the same WHERE. The first
                    // update only moved rowids between the two values, so the same rows still
                    // match. Continuing the example, (M, RS) becomes (S, RS) and (S, RM) becomes
                    // (M, RM), so the master's data ends up under the slave key and the slave's
                    // data under the master key.
                    sql = "UPDATE " + tabella + " SET data_upd=@time_last_merge, time_last = @time_last_merge, codice = (CASE WHEN codice=@codice_master THEN @codice_slave  WHEN codice = @codice_slave THEN @codice_master END) WHERE rowid IN (@rowid_slave,@rowid_master)  and  codice IN (@codice_slave,@codice_master)";
                    comm.CommandText = sql;
                    if (!typeof(cart_immagini).Name.Equals(tabella))
                    {
                        comm.ExecuteNonQuery();
                    }

                    // The master's images that use the slave rowid are checked against the slave
                    // patient and get a new rowid where it is taken there, so the swap below does
                    // not meet a rowid that is already taken.
                    CheckIfExistsAndAdjustRowid_associated_tables(conn, trans, pazienteHexSlave, pazienteHexMaster, tabella, rowidslave, nameof(cart_immagini), "rowid");

                    //Aggiornamento del codice delle immagini associate al paziente/evento/accertamento
                    sql = "UPDATE cart_immagini SET  data_upd=@time_last_merge, time_last = @time_last_merge, codice = (CASE WHEN codice=@codice_master THEN @codice_slave  WHEN codice = @codice_slave THEN @codice_master END) WHERE rowid IN (@rowid_slave,@rowid_master)  and  codice IN (@codice_slave,@codice_master) AND tabella=@tabella";
                    comm.CommandText = sql;
                    // @tabella is added once here and stays bound for every later statement on
                    // comm, including those that do not use it.
                    AddParameter(comm, "@tabella", DbType.String, tabella);
                    // Images are swapped codice first and rowid second, the reverse of the main
                    // table. The net result is the same exchange of the (codice, rowid) pair,
                    // limited to images whose tabella names this table.
                    comm.ExecuteNonQuery();

                    //Aggiornamento del rowid delle immagini associate al paziente/evento/accertamento
                    sql = "UPDATE cart_immagini SET data_upd=@time_last_merge, time_last = @time_last_merge, rowid = (CASE WHEN rowid=@rowid_master THEN @rowid_slave WHEN rowid = @rowid_slave THEN @rowid_master END)  WHERE rowid IN (@rowid_slave,@rowid_master)  and  codice IN (@codice_slave,@codice_master)  AND tabella=@tabella";
                    // The WHERE is the same as in the codice swap. Swapping codice kept each value
                    // inside the two codes, so the same image rows match again.
                    comm.CommandText = sql;
                    comm.ExecuteNonQuery();
                    CheckIfExistsAndAdjustRowid_associated_tables(conn, trans, pazienteHexMaster, pazienteHexSlave, tabella, rowidslave, nameof(cart_immagini), "note");

                    CheckIfExistsAndAdjustRowid_associated_tables(conn, trans, pazienteHexSlave, pazienteHexMaster, tabella, rowidmaster, nameof(cart_immagini), "note");

                    // Images with numero of 1 or more whose note points at either rowid get note
                    // set to the master rowid, while their codice is swapped. Example: an image
                    // (M, note RM) becomes (S, note RM), and an image (S, note RS) becomes (M,
                    // note RM).
                    sql = "UPDATE cart_immagini SET note=@rowid_master, codice = (CASE WHEN codice=@codice_master THEN @codice_slave  WHEN codice = @codice_slave THEN @codice_master END), time_last = @time_last_merge, data_upd=@time_last_merge  WHERE note IN (@rowid_slave,@rowid_master) AND codice IN (@codice_slave,@codice_master) AND tabella=@tabella AND numero>=1 ";
                    comm.CommandText = sql;
                    comm.ExecuteNonQuery();

                    //normalizzazione dei figli da utilizzare in caso di accertamento
                    if (typeof(cart_accert).Name.Equals(tabella))
                    {
                        // This finds child rows present under both patients: a master child with
                        // rowid_master RM whose rowid also exists as a slave child with
                        // rowid_master RS. Each such master child is moved to the slave code with
                        // a fresh rowid from getUid6, so the two copies no longer share a codice
                        // and rowid. The slave copy keeps its rowid.
                        using (DbCommand commandoFigli = conn.CreateCommand())
                        {
                            string sql_figli = "SELECT a.rowid FROM cart_accert a WHERE a.rowid_master = @rowid_master AND a.codice = @codice_master and exists (select * FROM cart_accert b WHERE a.rowid = b.rowid AND b.codice=@codice_slave AND b.rowid_master = @rowid_slave)";
                            commandoFigli.Transaction = trans;
                            commandoFigli.CommandText = sql_figli;
                            BaseDao.AddParameter(commandoFigli, "@rowid_master", DbType.String, rowidmaster);
                            BaseDao.AddParameter(commandoFigli, "@rowid_slave", DbType.String, rowidslave);
                            BaseDao.AddParameter(commandoFigli, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                            BaseDao.AddParameter(commandoFigli, "@codice_master", DbType.String, pazienteHexMaster.HexToString());
                            using (DbDataAdapter adapter = CreateDataAdapter())
                            {
                                DataSet dts = new DataSet();
                                adapter.SelectCommand = commandoFigli;
                                adapter.Fill(dts);
                                // When the query finds no shared children, nothing is renamed.
                                if (dts.Tables.Count > 0 && dts.Tables[0].Rows.Count > 0)
                                {
                                    sql = "UPDATE cart_accert SET codice=@codice_slave, rowid = @new_rowid WHERE rowid=@rowid_Child AND codice=@codice_master";
                                    comm.CommandText = sql;
                                    // comm already carries the master and slave parameters, so
                                    // only the two per-row parameters are added. They are
                                    // reassigned on each pass of the loop, and a new rowid is
                                    // drawn for every child.
                                    comm.Parameters.Add(CreateParameter(comm, "@new_rowid", DbType.String));
                                    comm.Parameters.Add(CreateParameter(comm, "@rowid_Child", DbType.String));
                                    foreach (DataRow dr in dts.Tables[0].Rows)
                                    {
                                        comm.Parameters["@new_rowid"].Value = MilleBridgeUtility.getUid6();
                                        comm.Parameters["@rowid_Child"].Value = dr[0];
                                        comm.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        // Slave children that pointed at the slave rowid are repointed at the
                        // master rowid but stay under the slave code. The renamed children moved
                        // above already carry rowid_master RM. Only time_last is stamped here.
                        sql = "UPDATE cart_accert SET rowid_master=@rowid_master, time_last = @time_last_merge WHERE rowid_master=@rowid_slave and codice=@codice_slave";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();

                        //aggiorno cart_mlocal
                        CheckIfExistsAndAdjustRowid_associated_tables(conn, trans, pazienteHexMaster, pazienteHexSlave, tabella, rowidslave, nameof(cart_mlocal), "ref_rowid");
                        // cart_mlocal rows are moved, not swapped. Slave rows referring to the
                        // slave rowid move to the master code and the master rowid, after the
                        // ref_rowid check above has run.
                        sql = "UPDATE cart_mlocal SET data_upd=@time_last_merge, ref_rowid=@rowid_master, codice=@codice_master, time_last = @time_last_merge  WHERE ref_rowid=@rowid_slave AND codice=@codice_slave ";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                    else if (typeof(cart_vaccini).Name.Equals(tabella))
                    {
                        // The same shared-child rule is applied to cart_virtual rows linked
                        // through virtual_sub_id. Here the master copy gets a fresh rowid but
                        // keeps the master code.
                        using (DbCommand commandoVirtual = conn.CreateCommand())
                        {
                            string sql_figli = "SELECT a.rowid FROM cart_virtual a WHERE a.virtual_sub_id = @rowid_master AND a.codice = @codice_master and exists (select * FROM cart_virtual b WHERE a.rowid = b.rowid AND b.codice=@codice_slave AND b.virtual_sub_id = @rowid_slave)";
                            commandoVirtual.Transaction = trans;
                            commandoVirtual.CommandText = sql_figli;
                            BaseDao.AddParameter(commandoVirtual, "@rowid_master", DbType.String, rowidmaster);
                            BaseDao.AddParameter(commandoVirtual, "@rowid_slave", DbType.String, rowidslave);
                            BaseDao.AddParameter(commandoVirtual, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                            BaseDao.AddParameter(commandoVirtual, "@codice_master", DbType.String, pazienteHexMaster.HexToString());
                            using (DbDataAdapter adapter = CreateDataAdapter())
                            {
                                DataSet dts = new DataSet();
                                adapter.SelectCommand = commandoVirtual;
                                adapter.Fill(dts);
                                if (dts.Tables.Count > 0 && dts.Tables[0].Rows.Count > 0)
                                {
                                    // Unlike the cart_accert branch, codice is left unchanged
                                    // here. The two swaps below then carry the renamed row (M,
                                    // new, RM) to (S, new, RS), while the slave copy (S, X, RS)
                                    // becomes (M, X, RM).
                                    sql = "UPDATE cart_virtual SET rowid = @new_rowid WHERE rowid=@rowid_Child AND codice=@codice_master";
                                    comm.CommandText = sql;
                                    comm.Parameters.Add(CreateParameter(comm, "@new_rowid", DbType.String));
                                    comm.Parameters.Add(CreateParameter(comm, "@rowid_Child", DbType.String));
                                    foreach (DataRow dr in dts.Tables[0].Rows)
                                    {
                                        comm.Parameters["@new_rowid"].Value = MilleBridgeUtility.getUid6();
                                        comm.Parameters["@rowid_Child"].Value = dr[0];
                                        comm.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                        // These CASEs carry ELSE branches, although the WHERE already restricts
                        // virtual_sub_id to the two rowids. Swapping virtual_sub_id first keeps
                        // its value inside that pair, so the codice swap on the same WHERE hits
                        // the same rows.
                        sql = "UPDATE cart_virtual SET virtual_sub_id = (CASE WHEN virtual_sub_id = @rowid_master THEN @rowid_slave WHEN virtual_sub_id = @rowid_slave THEN @rowid_master  ELSE virtual_sub_id END),  data_upd=@time_last_merge, time_last = @time_last_merge WHERE virtual_sub_id IN (@rowid_slave,@rowid_master)  and  codice IN (@codice_slave,@codice_master)";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                        sql = "UPDATE cart_virtual SET codice = (CASE WHEN codice = @codice_master THEN @codice_slave  WHEN codice = @codice_slave THEN @codice_master  ELSE codice END),  data_upd=@time_last_merge, time_last = @time_last_merge WHERE virtual_sub_id IN (@rowid_slave,@rowid_master)  and  codice IN (@codice_slave,@codice_master)";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();

                    }
                }

                // This is reached only when every statement has succeeded. The catch rethrows, so
                // the method never returns false.
                vRet = true;

            }
            catch (Exception ex)
            {
                vRet = false;
                logger.Error(ex.Message);
                throw ex;
            }
            return vRet;
        }
        /// <summary>
        /// Renames one slave row of tabella from rowidslave to newRowidSlave and carries the new
        /// rowid into the links that db_cambia_rowid also handles. Those links are cart_immagini
        /// rowid and, for numero of 1 or more, note. When tabella is cart_accert they also include
        /// cart_accert rowid_master and cart_mlocal ref_rowid, and when it is cart_vaccini,
        /// cart_virtual virtual_sub_id. Every statement is filtered by the slave code, so master
        /// rows are untouched, and no timestamps are written.
        /// </summary>
        private bool adjust_rowid_in_slavePatient(DbConnection conn, DbTransaction trans, string pazienteHexSlave, string rowidslave, string newRowidSlave, string tabella)
        {
            bool vRet = false;
            try
            {
                using (DbCommand comm = conn.CreateCommand())
                {
                    comm.Transaction = trans;
                    // Unlike in db_cambia_rowid, this main-table update runs even when tabella is
                    // cart_immagini.
                    string sql = " UPDATE " + tabella + " SET rowid = @new_rowid_slave  WHERE rowid = @rowid_slave AND codice = @codice_slave";
                    comm.CommandText = sql;
                    BaseDao.AddParameter(comm, "@rowid_slave", DbType.String, rowidslave);
                    BaseDao.AddParameter(comm, "@new_rowid_slave", DbType.String, newRowidSlave);
                    BaseDao.AddParameter(comm, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                    comm.ExecuteNonQuery();

                    sql = "UPDATE cart_immagini SET  rowid = @new_rowid_slave WHERE rowid = @rowid_slave AND codice = @codice_slave AND tabella=@tabella";
                    comm.CommandText = sql;
                    // @tabella is bound here and reused by the note update below.
                    AddParameter(comm, "@tabella", DbType.String, tabella);
                    comm.ExecuteNonQuery();
                    //3-	Sincronizzazione tab cart_immagini per immagine indelebile
                    sql = "UPDATE cart_immagini SET note=@new_rowid_slave WHERE note=@rowid_slave AND codice=@codice_slave AND tabella=@tabella AND numero>=1 ";
                    comm.CommandText = sql;
                    comm.ExecuteNonQuery();

                    //normalizzazione dei figli da utilizzare in caso di accertamento
                    if (typeof(cart_accert).Name.Equals(tabella))
                    {
                        //cart_accert:   rowid_master
                        sql = "UPDATE cart_accert SET rowid_master=@new_rowid_slave WHERE rowid_master=@rowid_slave and codice=@codice_slave";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();

                        //aggiorno cart_mlocal
                        sql = "UPDATE cart_mlocal SET ref_rowid=@new_rowid_slave  WHERE ref_rowid=@rowid_slave AND codice=@codice_slave ";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();
                    }
                    else if (typeof(cart_vaccini).Name.Equals(tabella))
                    {
                        sql = "UPDATE cart_virtual SET virtual_sub_id = @new_rowid_slave WHERE virtual_sub_id = @rowid_slave AND codice=@codice_slave ";
                        comm.CommandText = sql;
                        comm.ExecuteNonQuery();

                    }
                }

                vRet = true;

            }
            catch (Exception ex)
            {
                vRet = false;
                logger.Error(ex.Message);
                throw ex;
            }
            return vRet;
        }
        /// <summary>
        /// Moves the slave's pb_code data onto the master. The slave's cart_pazpbl fields are
        /// copied into the master's cart_pazpbl row, and rows of each other table in
        /// TabelleConPbCode are repointed from the slave code and pb_code to the master's. Each
        /// table gets its own command inside the caller's transaction.
        /// </summary>
        private bool db_cambia_pbcode(DbConnection conn, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, cart_pazpbl pblMaster, cart_pazpbl pblSlave, DateTime timeStartMerge)
        {
            bool vRet = false;
            try
            {
                // Nothing changes when the master record was updated strictly later than the
                // slave. A master data_upd of 10:00 against a slave data_upd of 09:00 returns true
                // at once, while equal timestamps go on to the merge.
                if (DateTime.Compare(pblMaster.data_upd, pblSlave.data_upd) > 0)
                {
                    return true;
                }
                foreach (string tabella in MilleBridgeUtility.TabelleConPbCode)
                {
                    string sql = string.Empty;
                    if (typeof(cart_pazpbl).Name.Equals(tabella))
                    {
                        // cart_pazpbl rows are not moved. Instead, the master's row for
                        // pb_code_master is overwritten with the slave row's status, names, links,
                        // dates and flags, read through the subquery, and keeps its own codice and
                        // pb_code. When the slave has no row for pb_code_slave, the subquery is
                        // empty and the master row stays as it is.
                        sql = " UPDATE cart_pazpbl SET " +
                          "   data_upd=@time_last_merge, " +
                          "      pb_status=subquery.pb_status, nome_pbl=subquery.nome_pbl, pb_lnk=subquery.pb_lnk, " +
                          "      cp_code=subquery.cp_code, cp_cod2=subquery.cp_cod2, data_registr=subquery.data_registr, " +
                          "      data_close=subquery.data_close, modalita=subquery.modalita, profondita=subquery.profondita, " +
                          "      cod_ese=subquery.cod_ese, certezza=subquery.certezza, pubblicabile=subquery.pubblicabile, " +
                          "      time_last = @time_last_merge " +

                          " FROM (SELECT ora, pb_code, " +
                          "      pb_status, nome_pbl, pb_lnk, cp_code, cp_cod2, data_registr, " +
                          "      data_close, modalita, profondita, cod_ese, certezza, pubblicabile " +
                          "      FROM  cart_pazpbl where codice= @codice_slave and pb_code = @pb_code_slave) AS subquery " +

                          " WHERE cart_pazpbl.codice= @codice_master and cart_pazpbl.pb_code = @pb_code_master ";
                    }
                    else if (typeof(cart_terap).Name.Equals(tabella)
                        || typeof(cart_riabil).Name.Equals(tabella)
                        || typeof(cart_accert).Name.Equals(tabella))
                    {
                        // For these three tables, ur_pb_id is set to the master pb_code as well.
                        // tupd is the row being updated, matched to the slave row by rowid and
                        // codice. The left join to master rows that still hold the slave's pb_code
                        // holds back a slave row only when every such master row has the same
                        // rowid. With no master row for that pb_code every slave row moves; with a
                        // single master row of the same rowid, the slave row stays.
                        sql = "UPDATE " + tabella + " AS tupd " +
                          " SET codice = @codice_master, pb_code = @pb_code_master, ur_pb_id = @pb_code_master, data_upd=@time_last_merge, time_last = @time_last_merge " +
                          " FROM " + tabella + " AS slave LEFT OUTER JOIN " + tabella + " AS master ON master.pb_code = slave.pb_code AND master.codice = @codice_master " +
                          " WHERE slave.pb_code = @pb_code_slave AND slave.codice = @codice_slave AND (master.rowid is null OR master.rowid <> slave.rowid) " +
                          " AND tupd.rowid = slave.rowid AND slave.codice = tupd.codice";
                    }
                    else
                    {
                        // This is the same move for the remaining tables, without ur_pb_id.
                        sql = "UPDATE " + tabella + " AS tupd " +
                          " SET codice = @codice_master, pb_code = @pb_code_master, data_upd=@time_last_merge, time_last = @time_last_merge " +
                          " FROM " + tabella + " AS slave LEFT OUTER JOIN " + tabella + " AS master ON master.pb_code = slave.pb_code AND master.codice = @codice_master " +
                          " WHERE slave.pb_code = @pb_code_slave AND slave.codice = @codice_slave AND (master.rowid is null OR master.rowid <> slave.rowid) " +
                          " AND tupd.rowid = slave.rowid AND slave.codice = tupd.codice";
                    }



                    // A fresh command is created per table, each bound with both pb_codes, both
                    // codes and the merge time.
                    using (DbCommand com = conn.CreateCommand())
                    {
                        com.CommandText = sql;
                        com.Transaction = trans;

                        BaseDao.AddParameter(com, "@pb_code_slave", DbType.String, pblSlave.pb_code);
                        BaseDao.AddParameter(com, "@pb_code_master", DbType.String, pblMaster.pb_code);
                        BaseDao.AddParameter(com, "@codice_master", DbType.String, pazienteHexMaster.HexToString());
                        BaseDao.AddParameter(com, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                        BaseDao.AddParameter(com, "@time_last_merge", DbType.DateTime, timeStartMerge);

                        com.ExecuteNonQuery();

                    }

                }
                vRet = true;

            }
            catch (Exception ex)
            {
                logger.Error("db_cambia_pbcode " + ex.Message);
                throw ex;
            }
            return vRet;
        }
        /// <summary>
        /// Renames the slave's pb_code to new_pb_code_Slave in each table of TabelleConPbCode, only
        /// on rows with the slave code. In cart_pazpbl the rowid is set to the new code as well. In
        /// cart_accert, cart_terap and cart_riabil, ur_pb_id follows the new code.
        /// </summary>
        private bool adjust_rowid_in_slavePatient_pazpbl(DbConnection conn, DbTransaction trans, string pazienteHexSlave, string pb_code_slave, string new_pb_code_Slave)
        {
            bool vRet = false;
            try
            {

                foreach (string tabella in MilleBridgeUtility.TabelleConPbCode)
                {
                    string sql = string.Empty;
                    if (typeof(cart_pazpbl).Name.Equals(tabella))
                    {
                        sql = " UPDATE " + tabella + " SET rowid = @new_pb_code_Slave, pb_code = @new_pb_code_Slave ";
                    }
                    else if (typeof(cart_accert).Name.Equals(tabella)
                        || typeof(cart_terap).Name.Equals(tabella)
                        || typeof(cart_riabil).Name.Equals(tabella))
                    {
                        sql = "UPDATE " + tabella + " SET pb_code = @new_pb_code_Slave, ur_pb_id = @new_pb_code_Slave";
                    }
                    else
                    {
                        sql = "UPDATE " + tabella + " SET pb_code = @new_pb_code_Slave";
                    }
                    // The shared WHERE is appended to whichever SET the table needed, so every
                    // table is filtered by the old pb_code and the slave code.
                    sql += " WHERE pb_code = @pb_code_slave AND codice = @codice_slave";

                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.Transaction = trans;
                        comm.CommandText = sql;
                        AddParameter(comm, "@pb_code_slave", DbType.String, pb_code_slave);
                        AddParameter(comm, "@new_pb_code_Slave", DbType.String, new_pb_code_Slave);
                        AddParameter(comm, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                        comm.ExecuteNonQuery();
                    }
                }

                vRet = true;

            }
            catch (Exception ex)
            {
                logger.Error("adjust_rowid_in_slavePatient_pazpbl " + ex.Message);
                throw ex;
            }
            return vRet;
        }
        /// <summary>
        /// Replaces the master's tipo X images for one row with the slave's. Master images tied to
        /// rowidMaster by rowid or note are deleted, then slave images tied to rowidSlave are moved
        /// to the master code. The moved images keep the slave's rowid and note values. In the
        /// parameter list, rowidSlave comes before rowidMaster.
        /// </summary>
        private bool merge_take_slave_cart_immagini_X(DbConnection conn, DbTransaction trans, string pazienteHexMaster, string pazienteHexSlave, string rowidSlave, string rowidMaster, DateTime timeStartMerge)
        {
            bool vRet = false;
            try
            {
                using (DbCommand comm = conn.CreateCommand())
                {

                    comm.Transaction = trans;
                    // The delete runs before the move. If rowidSlave equals rowidMaster, deleting
                    // after the move would also remove the images just moved.
                    string sql = "DELETE FROM cart_immagini WHERE codice = @codice_master and (rowid = @rowid_master or note = @rowid_master) and tipo = 'X'";
                    comm.CommandText = sql;
                    AddParameter(comm, "@rowid_master", DbType.String, rowidMaster);
                    AddParameter(comm, "@codice_master", DbType.String, pazienteHexMaster.HexToString());
                    comm.ExecuteNonQuery();

                    sql = " UPDATE cart_immagini SET " +
                          "   data_upd = @time_last_merge, " +
                          "   time_last = @time_last_merge, " +
                          "   codice = @codice_master" +
                          "  WHERE codice = @codice_slave and (rowid = @rowid_slave or note = @rowid_slave) and tipo = 'X'";
                    comm.CommandText = sql;
                    // @rowid_master and @codice_master stay bound from the delete, so only the
                    // slave values and the merge time are added.
                    AddParameter(comm, "@rowid_slave", DbType.String, rowidSlave);
                    AddParameter(comm, "@codice_slave", DbType.String, pazienteHexSlave.HexToString());
                    AddParameter(comm, "@time_last_merge", DbType.DateTime, timeStartMerge);
                    comm.ExecuteNonQuery();
                }
                vRet = true;

            }
            catch (Exception ex)
            {
                vRet = false;
                logger.Error(ex.Message);
                throw ex;
            }
            return vRet;
        }

        /// <summary>
        /// Sets code_capo of the family whose cod_fam is idFamiglia to idCapo, on its own
        /// connection and outside any transaction. Returns true when at least one famiglie row was
        /// updated, and false when no family has that code.
        /// </summary>
        public bool UpdateTabellaFamiglie(string idFamiglia, String idCapo)
        {
            bool res = false;
            try
            {

                using (DbConnection conn = CreateConnection())
                {
                    string sql = "UPDATE famiglie SET code_capo = @code_capo where cod_fam = @codefam";
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = sql;
                        BaseDao.AddParameter(comm, "@code_capo", DbType.String, idCapo);
                        BaseDao.AddParameter(comm, "@codefam", DbType.String, idFamiglia);
                        int aff_row = comm.ExecuteNonQuery();
                        if (aff_row > 0)
                        {
                            res = true;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                throw ex;
            }
            return res;

        }
        /// <summary>
        /// Returns the latest data_open among the cart_impegnative rows that are linked through
        /// cart_righe_impegnative to idAccertamento (as rowid_tar) for the patient. codicePaziente
        /// is bound as given, with no hex conversion. MAX always yields one row, so when no line
        /// matches, the value is NULL; this is logged and returned as null.
        /// </summary>
        public DateTime? Get_data_richiesta_accertamento(string codicePaziente, string idAccertamento)
        {
            string query = "SELECT max(i.data_open) " +
                "FROM cart_righe_impegnative r " +
                "JOIN cart_impegnative i ON r.codice=i.codice and r.rowid_imp=i.rowid " +
                "WHERE r.codice=@codice and r.rowid_tar=@rowid";
            DateTime? res = null;
            try
            {
                using (DbConnection conn = CreateConnection())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = query;
                        BaseDao.AddParameter(comm, "@codice", DbType.String, codicePaziente);
                        BaseDao.AddParameter(comm, "@rowid", DbType.String, idAccertamento);
                        using (DbDataReader reader = comm.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    res = reader.GetDateTime(0);
                                }
                                else
                                {
                                    logger.Info("Get_data_richiesta_accertamento: no results");
                                }
                            }
                        }
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                logger.Error(this, ex);
                throw ex;
            }

        }
        /// <summary>
        /// Looks up the patient by identifier and passes the first result's pa_medi to
        /// GetCredenzialiRRSNet. An unknown patient gives an empty string rather than null.
        /// </summary>
        public String GetCredenzialiTitolare(String patientId)
        {
            List<pazienti_nos02> anagrafiche = LoadPatientsInfoFromIdentifiers(new List<string>() { patientId });
            if (anagrafiche.Count > 0)
            {
                return GetCredenzialiRRSNet(anagrafiche[0].pa_medi);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns codice, codice_fiscale, cognome and nome of the pazienti rows whose nos_002
        /// entry has pa_medi equal to userId. Patients are filtered through gettoni rows of tipo
        /// '2' and origine 'R', joined on info_id.
        /// </summary>
        public JArray FindPatientDetailToSyncServerByMaxTimeLast(string userId,DateTime timeRilascio, bool findOnlyChange)
        {
            // With findOnlyChange, the inner join keeps only patients that have such a gettoni row
            // and whose latest time_rilascio, with NULL read as now(), is at or after
            // timeRilascio. Without it, the left join also keeps patients with no gettoni row,
            // whose coalesced value is now(), and the threshold bound below is replaced by a fixed
            // early value. A patient then drops out only if its latest coalesced time_rilascio is
            // older than that value.
            string query = "select p.codice, p.codice_fiscale, p.cognome, p.nome from pazienti as p where codice" +
                                      " in ( select n.codice as codice from " +
                                      " nos_002 n " + (findOnlyChange ? "inner" : "left outer") + " join gettoni g on n.codice = g.info_id and g.tipo = '2' and " +
                                      " g.origine = 'R' where n.pa_medi = @userId group by n.codice having max(coalesce (g.time_rilascio, now()))" +
                                      " >= @timeRilascio )";
            JArray vRet = new JArray();

            try
            {
                using (DbConnection conn = CreateConnection())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = query;

                        BaseDao.AddParameter(comm, "@userId", DbType.String, userId);
                        BaseDao.AddParameter(comm, "@timeRilascio", DbType.DateTime, findOnlyChange ? timeRilascio : new DateTime(1900, 1, 1, 0, 0, 0));

                        using (DbDataReader reader = comm.ExecuteReader())
                        {
                            // With no rows, the empty JArray created above is returned rather than
                            // null.
                            if (reader.HasRows)
                            {
                                vRet = JArray.FromObject(MilleBridgeUtility.DataReaderMapToList<pazienti>(reader));
                            }
                        }
                    }
                }
                return vRet;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the attachment list for one patient from cart_immagini, with labels and a
        /// reference date taken from the row each image belongs to, newest data_open first. Each
        /// row is mapped field by field. Failed conversions are swallowed, so a bad value leaves
        /// that property unset instead of dropping the row.
        /// </summary>
        public List<Beans.Allegato> GetFascicoli(string codicePaz)
        {
            // associazione labels each image by its tabella and appends the description of the
            // linked cart_accert, cart_descriz or cart_certif row. For cart_accert it adds ' ...',
            // and duplicati is '1', when more than one image of that table and patient shares the
            // note. data_significativa comes from the linked cart_accert or cart_descriz row,
            // otherwise from the image itself. The filters drop tipo X images (NULL tipo counts as
            // not X), images with a NULL or empty rowid, and images whose note equals the rowid of
            // any image of the patient. Among cart_accert images with a note, they keep only the
            // lowest rowid per indirizzo and note.
            string query = @"SELECT
		                    case 
			                    when i.tabella = 'cart_accert'
                                then 'ACCERTAMENTO:  ' || coalesce((select  ac_des   from cart_accert x where x.codice = i.codice and x.rowid = i.rowid) , '' ) ||
				                case
					                    when(select count(*) from cart_immagini i1 where i1.tabella = i.tabella and i1.codice = i.codice and i1.note = i.note) > 1
                                        then ' ...'
					                    else ''
                                    end
                                when i.tabella = 'cart_descriz'
                                then 'DESCRIZIONE:  ' || coalesce((select  de_descr from cart_descriz x where x.codice = i.codice and x.rowid = i.rowid) , '' )

			                    when i.tabella = 'cart_certif'
                                then 'DESCRIZIONE:  ' || coalesce((select  ce_des   from cart_certif x where x.codice = i.codice and x.rowid = i.rowid) , '' )

			                    when i.tabella = 'cart_concessioni_pip'
                                then 'AUTORIZZAZIONE ASL  '

			                    else 'ALLEGATO AL PAZIENTE'
                            end as associazione, 

		                    case 
			                    when i.tabella = 'cart_accert'
                                then
				                case
					                    when(select count(*) from cart_immagini i1 where i1.tabella = i.tabella and i1.codice = i.codice and i1.note = i.note) > 1
                                        then '1'
					                    else '0'
                                    end

			                    else '0'
                            end as duplicati, 

		                    case 
			                    when i.tabella = 'cart_accert'
                                then(select data_open from cart_accert x where x.codice = i.codice and x.rowid = i.rowid)
			                    else
			                    case when i.tabella = 'cart_descriz' then(select  data_open from cart_descriz x where x.codice = i.codice and x.rowid = i.rowid)
			                    else i.data_open
                                    end
                            end as data_significativa,         

		                    i.codice,   
		                    i.data_open,   
		                    i.data_upd,   
		                    i.time_last,   
		                    i.rowid,   
		                    i.ora,   
		                    i.userid,   
		                    i.tabella,   
		                    i.indirizzo,   
		                    i.numero,   
		                    i.note,
                            i.dati,
                            i.tipo
                    FROM cart_immagini  i
                    WHERE coalesce(tipo, '') <> 'X' AND i.codice = @CODEPAZ  AND coalesce(i.rowid,'') > ''
                    AND NOT EXISTS
                    (select b.rowid from cart_immagini b where b.codice = i.codice and b.rowid = i.note AND coalesce(b.rowid, '') > '')
                    AND NOT EXISTS
                    (select c.rowid from cart_immagini c where c.codice = i.codice and i.indirizzo = c.indirizzo and c.tabella = 'cart_accert' and c.note = i.note AND c.rowid < i.rowid AND i.tabella = 'cart_accert' AND i.note > ' ')
                    ORDER by data_open DESC";

            List<Beans.Allegato> vRet = new List<Beans.Allegato>();
            try
            {
                using (DbConnection conn = CreateConnection())
                {
                    using (DbCommand comm = conn.CreateCommand())
                    {
                        comm.CommandText = query;

                        AddParameter(comm, "@CODEPAZ", DbType.String, codicePaz);

                        using (DbDataReader reader = comm.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Beans.Allegato a = new Beans.Allegato();

                                try
                                {
                                    String codicePaziente = reader["codice"].ToString();
                                    if (!string.IsNullOrWhiteSpace(codicePaziente))
                                    {
                                        // A 22-character code is read as a patient id and any
                                        // other non-blank code as a generic id. A blank code
                                        // leaves IdPazienteMw unset.
                                        if (codicePaziente.Length == 22)
                                        {
                                            a.IdPazienteMw = new IdMwPatient(codicePaziente);
                                        }
                                        else
                                        {
                                            a.IdPazienteMw = new IdMwGeneric(codicePaziente);
                                        }
                                    }
                                }
                                catch { }


                                try
                                {
                                    // A NULL or unconvertible data_open makes Convert throw. The
                                    // empty catch then leaves DataInserimento unset, which also
                                    // skips the ora adjustment below.
                                    a.DataInserimento = Convert.ToDateTime(reader["data_open"]);
                                }
                                catch { }

                                try
                                {
                                    a.DataAggiornamento = Convert.ToDateTime(reader["data_upd"]);
                                }
                                catch { }

                                a.Id = reader["rowid"].ToString();

                                // An ora in the form hours:minutes is added to DataInserimento;
                                // for example, ora 9:30 adds 9 hours and 30 minutes to data_open.
                                // A value such as 9:30:15 leaves '30:15' as the minute part, which
                                // fails to parse, so no time is added.
                                string ora = reader["ora"].ToString();
                                if (!string.IsNullOrEmpty(ora))
                                {
                                    if (a.DataInserimento != null && ora.Contains(":"))
                                    {
                                        String hour = ora.Substring(0, ora.IndexOf(":"));
                                        String minute = ora.Substring(ora.IndexOf(":") + 1);

                                        int h;
                                        int m;

                                        if (int.TryParse(hour, out h) && int.TryParse(minute, out m))
                                        {
                                            a.DataInserimento = a.DataInserimento.Value.AddHours(h);
                                            a.DataInserimento = a.DataInserimento.Value.AddMinutes(m);
                                        }
                                    }
                                }

                                try
                                {
                                    String idMedico = reader["userid"].ToString();
                                    a.IdMedico = new IdMwUser(idMedico);
                                }
                                catch { }


                                String tipo = reader["tipo"].ToString();
                                // A NULL tipo reaches ConvertTipoAllegato as an empty string,
                                // because DBNull.ToString returns one.
                                a.Tipo = Utils.ConvertTipoAllegato(tipo);

                                a.NomeFile = reader["indirizzo"].ToString();

                                try
                                {
                                    // Pagina keeps its default when numero is NULL or cannot be
                                    // converted.
                                    a.Pagina = Convert.ToInt32(reader["numero"]);
                                }
                                catch { }

                                a.Annotazione = reader["note"].ToString();
                                a.Testo = reader["dati"].ToString();

                                a.Riferimento = reader["tabella"].ToString();

                                // Titolo receives the associazione label computed by the query.
                                a.Titolo = reader["associazione"].ToString();

                                try
                                {
                                    a.Data = Convert.ToDateTime(reader["data_significativa"]);
                                }
                                catch { }

                                // IdEsterno receives the duplicati flag, '1' or '0', computed by
                                // the query.
                                a.IdEsterno = reader["duplicati"].ToString();

                                vRet.Add(a);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                throw ex;
            }
            return vRet;
        }
    }
}
