// ZENSAVIO's mailbox in the sim: a command's number and its argument, then the counter moved on,
// which is what the app watches for (InSimModule's Cmd* numbers).
const zensavio = (cmd, arg) => {
  const v = this.$api.variables;
  v.set("L:ZENSAVIO_CMD_ID", "number", cmd);
  v.set("L:ZENSAVIO_CMD_ARG", "number", arg);
  v.set("L:ZENSAVIO_CMD", "number", (v.get("L:ZENSAVIO_CMD", "number") || 0) + 1);
};
